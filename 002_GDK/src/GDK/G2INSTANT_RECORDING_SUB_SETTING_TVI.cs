/*
 * Holds the TVI sub-settings: ips plus byte-sized quality and resolution. The getters cast those
 * bytes unchecked to enums numbered from 0, so QUALITY runs LOW 0 to VERY_HIGH 3.
 */
namespace GDK
{
    public struct G2INSTANT_RECORDING_SUB_SETTING_TVI
    {
        public uint _ips;
        public byte _quality;
        public byte _resolution;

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

        public enum RESOLUTION
        {
            STANDARD,
            HIGH,
            VERY_HIGH
        }    
    };
}
