/*
 * Mirrors a device's monitoring status in the order native code lays it out, so the whole block
 * can be marshalled at once: identity and connection fields first, then the nested recording and
 * health blocks, then a long run of per-unit event arrays. Every byte array is inline and sized by
 * g2monitoring_device_status.CONST.NUM_UNITS_MAX, so changing that constant, a field's type or the
 * field order changes the native layout. The only pointer is the storage list inside HEALTH_TYPE,
 * whose entries must be read from native memory on their own.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Native status block of one monitored device; g2monitoring_device_status is its managed copy.
	/// Per-unit arrays hold NUM_UNITS_MAX (64) bytes each.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2MONITORING_DEVICE_STATUS
	{
		[StructLayout( LayoutKind.Sequential )]
		public struct RECORD_TYPE
		{
			/// <summary>
			/// Five plain byte flags; being bytes they stay one byte wide without any MarshalAs
			/// attribute.
			/// </summary>
			[StructLayout( LayoutKind.Sequential )]
			public struct ON_TYPE
			{
				public byte _record;
				public byte _panic;
				public byte _archive;
				public byte _clip;
				public byte _play;
			}

			/// <summary>
			/// Test single bits with a bitwise AND, since several can be set at once.
			/// </summary>
			public uint _mode; /* g2monitoring_device_status.RECORD_MODE bits */
			/// <summary>
			/// A zeroed G2TIME here is not valid and casts to DateTime.MinValue, so check valid
			/// first.
			/// </summary>
			public G2TIME _begin;
			public G2TIME _end;
			public ON_TYPE _on;
		}

		[StructLayout( LayoutKind.Sequential )]
		public struct HEALTH_TYPE
		{
			/// <summary>
			/// _len G2MONITORING_DEVICE_STORAGE_STATUS structs at _bunch.
			/// </summary>
			[StructLayout( LayoutKind.Sequential )]
			public struct STORAGE_TYPE
			{
				/// <summary>
				/// Raw address copied as-is, since the marshaller does not follow an IntPtr; entry
				/// i starts at _bunch plus i times Marshal.SizeOf of
				/// G2MONITORING_DEVICE_STORAGE_STATUS.
				/// </summary>
				public IntPtr _bunch;
				/// <summary>
				/// Counts entries, not bytes; with 0 there is nothing to read at _bunch.
				/// </summary>
				public uint _len;
			}

			public long _record;
			/// <summary>
			/// Each byte belongs to the unit at the same index, so _cameras[3] is the fourth unit.
			/// </summary>
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
			public byte[] _cameras;
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
			public byte[] _cameras_record;
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
			public byte[] _sensors;
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
			public byte[] _textins;
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
			public byte[] _fans;
			/// <summary>
			/// Held by value, so copying this struct copies only the pointer and count, never the
			/// entries.
			/// </summary>
			public STORAGE_TYPE _storage;
		}

		public G2GUID _site;
		public G2GUID _admin;
		/// <summary>
		/// Inline 64-character buffer; cast it to string, which gives an empty string for null.
		/// </summary>
		public G2STRING_64 _version;
		public int _connection;
		public uint _reason_disconnect;
		public int _authority;
		/// <summary>
		/// U1 keeps this bool one byte wide; default bool marshalling uses four bytes and would
		/// shift every later offset.
		/// </summary>
		[MarshalAs( UnmanagedType.U1 )]
		public bool _support_remote_panic_recording;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _valid;
		/// <summary>
		/// Six bytes embedded directly in the block rather than behind a pointer.
		/// </summary>
		public G2MAC_ADDRESS _mac;
		public RECORD_TYPE _record;
		/// <summary>
		/// Nested by value; only the storage entries it points to live outside the block.
		/// </summary>
		public HEALTH_TYPE _health;
		/// <summary>
		/// From here to the end every field is a per-unit byte array of NUM_UNITS_MAX entries;
		/// inserting or reordering any one moves all later offsets.
		/// </summary>
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _motion;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _alarm_in;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _alarm_out;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _alarm_in_network;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _text_in;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _object;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _video_blind;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _video_analysis;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _audio_detect;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _trip_zone;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _tamper;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _face_detect;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _auto_tracking;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _network_alarm_in;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _instant_record;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _pir;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _va_intrusion;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _va_loitering;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _va_line_crossing;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _va_crowd_detection;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _va_abandoned_object_detection;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _va_removed_object_detection;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _va_violence_detection;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _va_fall_detection;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _alarm_box_loss;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _intercom_call;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)g2monitoring_device_status.CONST.NUM_UNITS_MAX )]
		public byte[] _tampering_switch;
	}
}
