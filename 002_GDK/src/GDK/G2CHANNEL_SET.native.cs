using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Zero-based channel (camera) numbers, _len ints at _channels.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2CHANNEL_SET
	{
		public IntPtr _channels;
		public uint _len;
	}
}
