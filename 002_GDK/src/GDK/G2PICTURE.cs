/*
 * Picture planes as two inline arrays of four entries each: data pointers, then line sizes,
 * matching a fixed native layout.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2PICTURE
	{
		public enum CONST
		{
			NUM_DATA_POINTERS = 4
		}
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)CONST.NUM_DATA_POINTERS )]
		public System.IntPtr[] data;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)CONST.NUM_DATA_POINTERS )]
		public int[] linesize;
	}
}
