/*
 * Sequential value type both search listeners receive in arrays of external disk info.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2SEARCH_EXTERNAL_DISK
	{
	}
}
