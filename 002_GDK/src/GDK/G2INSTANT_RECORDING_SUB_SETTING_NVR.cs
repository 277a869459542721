/*
 * Holds the NVR record profile; the getter casts it unchecked, and 0 is VERYHIGH, 3 BASIC.
 */
namespace GDK
{
    public struct G2INSTANT_RECORDING_SUB_SETTING_NVR
    {
        public uint _record_profile;

        public RECORD_PROFILE record_profile {
            get {
                return (RECORD_PROFILE)_record_profile;
            }
        }

        public enum RECORD_PROFILE {
            VERYHIGH,
            HIGH,
            STANDARD,
            BASIC
        }
    };
}
