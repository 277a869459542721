/*
 * Describes an instant recording request: channel, pre and post durations, and a typed
 * sub-setting. sub_setting_type reads and writes the raw _sub_setting_type byte.
 */
using System;

namespace GDK
{
    public struct G2INSTANT_RECORD_SETTING
    {
        public Int32 _channel;
        public Int64 _duration_pre;
        public UInt32 _duration_post;

        public byte _sub_setting_type;
        public G2INSTANT_RECORDING_SUB_SETTING_UNION _sub_setting;

        public SUB_SETTING_TYPE sub_setting_type {
            get {
                return (SUB_SETTING_TYPE)_sub_setting_type;
            }            
            set{
                // Narrowed to a byte; the declared values 0 to 3 fit.
                _sub_setting_type = (byte)value;
            }
        }

        /// <summary>
        /// USE_EXISTING_SETUP is -1 and STOP_PRE_EVENT 0, which fit in the signed _duration_pre.
        /// </summary>
        public enum PRE_DURATION
        {
            USE_EXISTING_SETUP = -1,
            STOP_PRE_EVENT
        }

        public enum SUB_SETTING_TYPE
        {
            UNKNOWN,
            NVR,
            HANA,
            TVI
        }
    };
}
