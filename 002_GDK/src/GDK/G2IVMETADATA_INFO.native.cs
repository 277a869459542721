using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Native form of g2ivmetadata_info: _objects_len G2IVOBJECT structs at _objects_ptr.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2IVMETADATA_INFO
	{
		public int _channel;
		public G2SPOT _spot;
		public IntPtr _objects_ptr;
		public uint _objects_len;
		public uint _frame_key;
	}
}
