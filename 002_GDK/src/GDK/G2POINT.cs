/*
 * Integer x,y point kept in native sequential field order.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public unsafe struct G2POINT
	{
		public int x;
		public int y;
	}
}
