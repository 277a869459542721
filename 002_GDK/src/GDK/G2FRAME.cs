using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// One frame as handed over by a session: what it is, when and where it was recorded, and its
	/// payload. _data points at _index._data_size bytes that belong to the sender and live only
	/// during the callback.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2FRAME
	{
		public enum TYPE
		{
			UNKNOWN = 0,
			I_FRAME,
			P_FRAME,
			B_FRAME,
			X_FRAME,
			X2_FRAME,
			AUDIO
		}

		/// <summary>
		/// Recording kind bits of a frame.
		/// </summary>
		[Flags]
		public enum FLAG
		{
			NONE = 0
		}

		[StructLayout( LayoutKind.Sequential )]
		public struct INDEX
		{
			public uint _data_size;
		}

		public int _channel;
		public int _stream_id;
		public int _type; /* TYPE */
		public int _decoder; /* G2DECODER_CODEC.TYPE */
		public G2TIME _local_time;
		public G2SPOT _spot;
		public ushort _width;
		public ushort _height;
		public INDEX _index;
		public IntPtr _data;

		public int channel { get { return _channel; } }
		public int stream_id { get { return _stream_id; } }
		public TYPE type { get { return (TYPE)_type; } }
		public G2DECODER_CODEC.TYPE decoder { get { return (G2DECODER_CODEC.TYPE)_decoder; } }
		public G2TIME local_time { get { return _local_time; } }
		public G2SPOT spot { get { return _spot; } }
		public uint data_size { get { return _index._data_size; } }
	}
}
