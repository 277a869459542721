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

		/// <summary>
		/// Copies _len native channel numbers into a new array. When _len is 0 the pointer is never
		/// read.
		/// </summary>
		public int[] to()
		{
			int[] arr = new int[_len];
			if (arr.Length > 0)
				Marshal.Copy(_channels, arr, 0, arr.Length);
			return arr;
		}
	}
}
