/*
 * Passes player options to native code as one sequential block: seven one-byte flags for what the
 * player loads, followed by ten unsigned interval, tolerance and threshold values.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Seven one-byte bools come first; padding puts _fast_skip_interval at offset 8.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2SEARCH_G2_OPTIONS_PLAYER
	{
		/// <summary>
		/// U1 makes each bool a single byte; the default four-byte bool marshaling would move every
		/// later field and break the offsets native code expects.
		/// </summary>
		[MarshalAs( UnmanagedType.U1 )]
		public bool _load_event_on_player;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _load_text_in_on_player;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _load_gps_data_on_player;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _load_anpr_record_on_player;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _load_va_metadata_on_player;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _move_to_load_all_channels;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _move_to_load_all_channels_parallel;

		// for fast searching
		public uint _fast_skip_interval;
		public uint _faster_skip_interval;
		public uint _fastest_skip_interval;

		// for accurate searching
		public uint _precision_tick_tolerance;
		public uint _precision_event_interval;
		public uint _text_in_load_tolerance;
		public uint _text_in_find_transaction_tolerance;

		// key lookup settings
		public uint _key_lookup_min_threshold_for_move_to; // ms
		public uint _key_lookup_max_threshold_for_move_to; // ms
		public uint _key_lookup_threshold_for_backward_play; // ms
	}
}
