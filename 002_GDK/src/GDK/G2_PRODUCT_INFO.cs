/*
 * Lays out product info for marshalling: four inline 64-character strings, an int type to cast to
 * TYPE, three one-byte bools, then both capability blocks embedded by value.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2_PRODUCT_INFO
	{
		public enum TYPE
		{
			UNKNOWN = 0,
			DVR = 1,
			NVR = 2
		}

		public G2STRING_64 name;
		public G2STRING_64 version_hw;
		public G2STRING_64 version_sw;
		public G2STRING_64 version_build;
		public int type; /* TYPE */
		[MarshalAs( UnmanagedType.U1 )]
		public bool is_NVR;
		[MarshalAs( UnmanagedType.U1 )]
		public bool is_search_version_G2;
		[MarshalAs( UnmanagedType.U1 )]
		public bool is_port_unity;
		public G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH remote_search;
		public G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY remote_clip_copy;
	}
}
