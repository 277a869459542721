/*
 * Sequential value type, so marshalling keeps whatever fields it has in declared order.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2SEARCH_G2_SOLE_SNAPSHOT_LOADER_OPTION
	{
	}
}
