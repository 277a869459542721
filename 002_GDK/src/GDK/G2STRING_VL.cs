using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Variable-length UTF-16 string: _len characters at _ptr, no terminator needed.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2STRING_VL
	{
		public IntPtr _ptr;
		public uint _len;

		public string str
		{
			get
			{
				return _ptr == IntPtr.Zero ? "" : Marshal.PtrToStringUni(_ptr, (int)_len);
			}
		}
	}
}
