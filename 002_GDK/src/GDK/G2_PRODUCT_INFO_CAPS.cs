/*
 * Groups the remote search and remote clip copy capabilities a product reports. Both store enum
 * values as plain ints and bools as single bytes, so field widths are fixed; cast version,
 * tick_type, rec_info_type and support_slice_large_file to the nested enums to read them.
 * include_data holds INCLUDE_DATA bits, read through contains_data.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	public struct G2_PRODUCT_INFO_CAPS
	{
		[StructLayout( LayoutKind.Sequential )]
		public struct REMOTE_SEARCH
		{
			public enum VERSION
			{
				UNKNOWN = 0,
				G1 = 1,
				G2 = 2
			}
			public enum TICK_TYPE
			{
				SECOND = 0,
				MILLISECOND = 1
			}
			public enum REC_INFO_TYPE
			{
				MINUTE = 0,
				SECOND = 1
			}

			public int version;
			public int tick_type;
			public int rec_info_type;
			public int stream_count;
			public int base_channel;
			[MarshalAs( UnmanagedType.U1 )]
			public bool archive;
			[MarshalAs( UnmanagedType.U1 )]
			public bool external;
			[MarshalAs( UnmanagedType.U1 )]
			public bool audio_play;
		}

		[StructLayout( LayoutKind.Sequential )]
		public struct REMOTE_CLIP_COPY
		{
			public enum VERSION
			{
				UNKNOWN = 0,
				G1 = 1,
				G2 = 2
			}
			public enum INCLUDE_DATA
			{
				TEXT_IN = 0x1,
				GPS = 0x2
			}
			public enum SLICE_LARGE_FILE
			{
				NOT_SUPPORTED = 0,
				SUPPORTED = 1
			}

			public int version;
			[MarshalAs( UnmanagedType.U1 )]
			public bool password_save;
			[MarshalAs( UnmanagedType.U1 )]
			public bool password_encrypt;
			public int available_channels;
			[MarshalAs( UnmanagedType.U1 )]
			public bool player_exclude;
			[MarshalAs( UnmanagedType.U1 )]
			public bool player_exist;
			[MarshalAs( UnmanagedType.U1 )]
			public bool partial_clip;
			public uint include_data; /* INCLUDE_DATA bits */
			public int support_slice_large_file; /* SLICE_LARGE_FILE */

			public bool contains_data(INCLUDE_DATA data)
			{
				// Masks one bit: with include_data 0x3 both TEXT_IN and GPS give true, with 0x2
				// only GPS does.
				return (include_data & (uint)data) != 0;
			}
		}
	}
}
