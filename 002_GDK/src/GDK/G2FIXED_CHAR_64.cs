using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// 64 UTF-16 characters, not terminated; the owner keeps the used length.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
	public struct G2FIXED_CHAR_64
	{
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = 64 )]
		public char[] _chars;

		public char[] to()
		{
			return _chars ?? new char[64];
		}
	}
}
