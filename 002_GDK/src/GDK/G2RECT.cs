/*
 * Integer rectangle given by its edges, in native order left, top, right, bottom.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public unsafe struct G2RECT
	{
		public int left;
		public int top;
		public int right;
		public int bottom;
	}
}
