/*
 * Sequential value type whose marshalled fields keep the order they are declared in.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2LIVE_PTZ_MENU
	{
	}
}
