using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Width and height, in pixels for a picture.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2SIZE
	{
		public int cx;
		public int cy;
	}
}
