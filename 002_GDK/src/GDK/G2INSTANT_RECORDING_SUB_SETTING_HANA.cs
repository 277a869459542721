/*
 * Holds the HANA sub-settings for instant recording: record profile, ips, quality and resolution.
 * The getters cast the raw numbers to enums with no range check.
 */
namespace GDK
{
    public struct G2INSTANT_RECORDING_SUB_SETTING_HANA
    {
        public uint _record_profile;
        public uint _ips;
        public byte _quality;
        public byte _resolution;

        public RECORD_PROFILE record_profile {
            get {
                return (RECORD_PROFILE)_record_profile;
            }
        }

        public QUALITY quality {
            get {
                return (QUALITY)_quality;
            }
        }

        public RESOLUTION resolution {
            get {
                return (RESOLUTION)_resolution;
            }
        }

        public enum QUALITY
        {
            LOW,
            NORMAL,
            HIGH,
            VERY_HIGH
        }

        /// <summary>
        /// Runs the other way from QUALITY: 0 is the highest profile (VERYHIGH) and 3 is BASIC,
        /// while QUALITY 0 is LOW.
        /// </summary>
        public enum RECORD_PROFILE {
            VERYHIGH,
            HIGH,
            STANDARD,
            BASIC
        }

        public enum RESOLUTION
        {
            STANDARD,
            HIGH,
            VERY_HIGH
        }
    };
}
