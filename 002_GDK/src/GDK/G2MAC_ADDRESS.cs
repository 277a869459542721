/*
 * Six bytes held inline, as G2MONITORING_DEVICE_STATUS embeds it by value in _mac.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2MAC_ADDRESS
	{
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = 6 )]
		public byte[] _address;
	}
}
