using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// A frame to decode and the caller's output buffer of _buf_len bytes, which must stay pinned
	/// during the call.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2DECODER_VIDEO_PARAM_V3
	{
		public G2FRAME _frame;
		public int _decoder_id;
		public int _threads;
		public IntPtr _buf;
		public uint _buf_len;
	}
}
