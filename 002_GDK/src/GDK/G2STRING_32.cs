using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Fixed buffer of 32 UTF-16 characters, the last one the terminator.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
	public struct G2STRING_32
	{
		[MarshalAs( UnmanagedType.ByValTStr, SizeConst = 32 )]
		public string _string;

		public static explicit operator string(G2STRING_32 s)
		{
			return s._string ?? "";
		}
	}
}
