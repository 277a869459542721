/*
 * Embeds a 256-byte buffer inline in the native struct, not behind a pointer.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2FIXED_BUF_256
	{
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = 256 )]
		public byte[] _buf;
	}
}
