/*
 * Reports one channel's instant recording state: pre and post durations, recording flags, scope,
 * storage group and failure reason.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
    public struct G2INSTANT_RECORDING_CHANNEL_STATUS
    {
        public Int32 _channel;
        public Int64 _duration_pre;
        public UInt32 _duration_post;
        /// <summary>
        /// Both flags marshal as one byte each instead of a four-byte BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool _on_recording;
        [MarshalAs(UnmanagedType.U1)]
        public bool _on_recording_audio;
        public G2SCOPE _scope;
        public int _fail_reason;
        public Int32 _storage_groupId;
        public FAIL_REASON fail_reason {
            get {
                return (FAIL_REASON)_fail_reason;
            }
        }

        /// <summary>
        /// Numbered from 0 in declaration order, so SUCCESS is 0, UNKNOWN 15 and
        /// STORAGE_PARTIALLY_FULL 16. Inserting or reordering names changes what each raw
        /// _fail_reason number maps to.
        /// </summary>
        public enum FAIL_REASON
        {
            SUCCESS,
            INVALID_PARAM_CHANNEL,
            INVALID_PARAM_POST_DURATION,
            INVALID_PARAM_PRE_DURATION,
            INVALID_PARAM_SUB_SETTING_TYPE,
            INVALID_PARAM_SUB_SETTING_VALUE,
            NO_AUTHORITY,
            INTERNAL_SYSTEM_ERROR,
            PANIC_ON,
            STORAGE_NOT_FOUND,
            STORAGE_FULL,
            CAMERA_NOT_REGISTERED,
            CAMERA_DEACTIVATED,
            CAMERA_VIDEO_LOSS,
            NOT_SUPPORTED,
            UNKNOWN,
            STORAGE_PARTIALLY_FULL
        };
    };
}
