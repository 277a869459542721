using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Fixed buffer of 128 UTF-16 characters, the last one the terminator.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
	public struct G2STRING_128
	{
		[MarshalAs( UnmanagedType.ByValTStr, SizeConst = 128 )]
		public string _string;

		public static explicit operator string(G2STRING_128 s)
		{
			return s._string ?? "";
		}
	}
}
