/*
 * Describes the state of one storage unit in native sequential layout. Enum values are stored in
 * signed-byte fields rather than as enum types, so each nested enum must stay within -128 to 127,
 * which all shown values do. SMART and temperature readings are nested small structs, each with
 * its own status byte.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2MONITORING_DEVICE_STORAGE_STATUS
	{
		public enum HDD_USAGE
		{
			HDD_USAGE_NONE = 0,
			HDD_USAGE_NOT_FORMATTED = 1,
			HDD_USAGE_NOT_USING = 2,
			HDD_USAGE_RECORD = 3,
			HDD_USAGE_ARCHIVE = 4,
			HDD_USAGE_CLIP_COPY = 5,
			HDD_USAGE_EXTERNAL = 6,
			HDD_USAGE_OTHER = 7,
		}

		public enum STATUS
		{
			/// <summary>
			/// Negative codes mark storage that is disabled or reports no status; 0 means bad and 1
			/// good.
			/// </summary>
			STATUS_DISABLED = -2,
			STATUS_UNSUPPORTED = -1,
			STATUS_BAD = 0,
			STATUS_GOOD = 1
		}

		public enum RAID_LEVEL
		{
			RAID_LEVEL_NONE = 0,
			RAID_LEVEL_0,
			RAID_LEVEL_1,
			RAID_LEVEL_2,
			RAID_LEVEL_3,
			RAID_LEVEL_4,
			RAID_LEVEL_5,
			RAID_LEVEL_6,
			/// <summary>
			/// Numbering is implicit: RAID_LEVEL_0 is 1, so RAID_LEVEL_0_1 is 8 and RAID_LEVEL_1_0
			/// is 9.
			/// </summary>
			RAID_LEVEL_0_1,
			RAID_LEVEL_1_0,
		}

		public enum RAID_STATUS
		{
			RAID_STATUS_NORMAL = 0,
			RAID_STATUS_BROKEN,
			RAID_STATUS_DEGRADE,
			RAID_STATUS_BROKEN_DEGRADE,
			RAID_STATUS_PAIR_DEGRADE,
			RAID_STATUS_BROKEN_DOUBLE,
			RAID_STATUS_INIT_FAIL,
			RAID_STATUS_ABNORMAL,
			RAID_STATUS_REBUILDING,
			RAID_STATUS_WAIT_REBUILDING,
			RAID_STATUS_DEST_DEGRADE,
		}

		public struct SMART_TYPE
		{
			public sbyte _status; /* STATUS */
		}
		public struct TEMPERATURE_TYPE
		{
			public sbyte _status; /* STATUS */
			public sbyte _unit; /* 0 = Celsius, 1 = Fahrenheit */
			public float _temperature;
		}

		public short _id;
		public sbyte _type; /* HDD / STOR */
		public sbyte _status; /* STATUS */
		public sbyte _usage; /* HDD_USAGE */

		public sbyte _raid_level; /* RAID_LEVEL */
		public sbyte _raid_status; /* RAID_STATUS */

		public G2STRING_256 _description;
		public SMART_TYPE _smart;
		public TEMPERATURE_TYPE _temperature;
		
	};
}
