/*
 * Sequential value type, so its native layout follows the declared field order.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2LIVE_COMMAND_CONTROL_COLOR_RANGE
	{
	}
}
