/*
 * Search options: a one-byte segment_less flag and an int player count.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2SEARCH_G2_OPTIONS_SEARCH_BASE
	{
		[MarshalAs( UnmanagedType.U1 )]
		public bool segment_less;
		public int sole_player_count;
	}
}
