/*
 * Holds a managed snapshot of one device's monitoring status, built from the native
 * G2MONITORING_DEVICE_STATUS structure passed by reference. The outer constructor assigns the
 * scalar fields and turns each per-unit byte array into a new List<byte>. It hands the nested
 * record and health structures to RecordStatus and Health, which in turn build OnStatus,
 * DiskStatus, Smart and TemperatureInfo. Health reads its disk entries through a native pointer
 * and count. Status bytes share the sentinels NOT_SUPPORT and NOT_VALUE, which the static helpers
 * and on_* properties test, and the record mode is a bit set tested by the is_panic_* methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GDK
{
    public class g2monitoring_device_status
    {
        /// <summary>
        /// Sentinel byte for a feature the device does not support; it has the same value as the
        /// NOT_SUPPORT members of CHECK_SYSTEM and CHECK_EVENT, and OnStatus.reset fills every flag
        /// with it.
        /// </summary>
        public static readonly byte NOT_SUPPORT = 100;
        /// <summary>
        /// Sentinel byte that ends the valid part of a status array: length_of_status stops
        /// counting at the first one, and is_empty_status treats a leading one as no data.
        /// </summary>
        public static readonly byte NOT_VALUE = 101;

        public enum CHECK_SYSTEM :int
        {
            ABNORMAL                                = 0,
            NORMAL                                  = 1,
            NOT_USE                                 = 2,
            NOT_SUPPORT                             = 100
        };

        /// <summary>
        /// Event bytes follow the same scheme as CHECK_SYSTEM: 0 and 1 for the two states, 2 for
        /// unused and 100 for not supported.
        /// </summary>
        public enum CHECK_EVENT : int
        {
            NO_EVENT                                = 0,
            EVENT                                   = 1,
            NOT_USE                                 = 2,
            NOT_SUPPORT                             = 100
        };

        public enum SESSION : int
        {
            STARTING                                = 0,
            DISCONNECTED                            = 1,
            CONNECTING                              = 2,
            CONNECTED                               = 3,
            DISCONNECTING                           = 4
        };

        public enum CONST :int
        {
            NUM_UNITS_MAX                           = 64
        };

        public enum ONOFF : int
        {
            OFF                                 = 0,
            ON                                  = 1
        };

        /// <summary>
        /// Bit flags combined in RecordStatus._mode, so a mode can carry several at once; for
        /// example 0x11 is RECORDING together with PANIC_RECORDING, and each is_panic_* method
        /// tests a single bit.
        /// </summary>
        public enum RECORD_MODE : uint
        {
            ALL                                 = 0xFFFFFFFF, /* bitwise OR of all items described below */
            NONE                                = 0x00000000,
            RECORDING                           = 0x00000001,
            PLAYBACK                            = 0x00000002,
            ARCHIVE                             = 0x00000004,
            CLIPCOPY                            = 0x00000008,
            PANIC_RECORDING                     = 0x00000010,
            PANIC_NOT_USE                       = 0x00000020,
            
        };

        public G2GUID _site;
        public G2GUID _admin;
        public string _version;
        public int _connection;     
        public uint _reason_disconnect;

        /// <summary>
        /// Bit set of granted rights, tested one type at a time by is_authority.
        /// </summary>
        public int _authority;

        public bool _support_remote_panic_recording;

        public bool _valid;
        public G2MAC_ADDRESS _mac;

        public RecordStatus _record;            // recording status

        public Health _health;

        /// <summary>
        /// Each per-unit list below holds status bytes in entry order and may end early with
        /// NOT_VALUE, so use is_empty_status or length_of_status rather than Count to find how many
        /// entries carry data.
        /// </summary>
        public List<byte> _motion;            // camera motion detection
        public List<byte> _alarm_in;          // alram in
        public List<byte> _alarm_out;          // alram out, off:0, on:1, not-working: 101
        public List<byte> _alarm_in_network;
        public List<byte> _text_in;
        public List<byte> _object;             // video object event detection status.
        public List<byte> _video_blind;        // camera-blind detection status.
        public List<byte> _video_analysis;     // video-analytics detection status.
        public List<byte> _audio_detect;       // audio event dection status. 0:reset, 1:detected, 100: not support.
        public List<byte> _trip_zone;          // trip zone detection status.
        public List<byte> _tamper;             // tamper detection status.
        public List<byte> _face_detect;        // face detection status. 0:reset, 1:detected, 100: not support.
        public List<byte> _auto_tracking;      // auto-tracking status.
        public List<byte> _network_alarm_in;   // network-alarm status.
        public List<byte> _instant_record;     // instant-record event trigger.
        public List<byte> _pir;                // pir event trigger.
        public List<byte> _va_intrusion;       // video analysis intrusion event trigger.
        public List<byte> _va_loitering;       // video analysis loitering event trigger.
        public List<byte> _va_line_crossing;   // video analysis line-crossing event trigger.
        public List<byte> _va_crowd_detection; // video analysis crowd detection event trigger.
        public List<byte> _va_abandoned_object_detection; // video analysis abandoned object detection event trigger.
        public List<byte> _va_removed_object_detection; // video analysis removed object detection event trigger.
        public List<byte> _va_violence_detection; // video analysis violence detection event trigger.
        public List<byte> _va_fall_detection;  // video analysis fall detection event trigger.
        public List<byte> _alarm_box_loss;     // alram box loss event trigger.
        public List<byte> _intercom_call;     // intercom call event trigger.
        public List<byte> _tampering_switch;     // tampering_switch event trigger.

        /// <summary>
        /// Recording state: _mode is a RECORD_MODE bit set, and _on holds one byte per activity
        /// that the on_* properties read.
        /// </summary>
        public class RecordStatus
        {
            public uint _mode;                    // record status. actually exported as enum G2MONITORING_DEVICE_STATUS::RECORD_MODE 
            public G2TIME _begin;                //  latest recording start time.
            public G2TIME _end;                  //  latest recording end time.
            public OnStatus _on;

            /// <summary>
            /// Built from the native record structure; the nested on-flags go through OnStatus so
            /// the whole record ends up in managed objects.
            /// </summary>
            public RecordStatus(ref G2MONITORING_DEVICE_STATUS.RECORD_TYPE r)
            {
                _mode = r._mode;
                _begin = r._begin;
                _end = r._end;
                _on = new OnStatus(ref r._on);
            }

            /// <summary>
            /// Without a native source the mode is NONE and every on-flag is NOT_SUPPORT rather
            /// than OFF, which keeps an unreported status apart from one reported as off; all on_*
            /// properties then return false.
            /// </summary>
            public RecordStatus()
            {
                _mode = (uint)RECORD_MODE.NONE;
                _on = new OnStatus();
                _on.reset();
            }

            /// <summary>
            /// True only when the byte equals ON (1); OFF, NOT_SUPPORT (100) and NOT_VALUE (101)
            /// all read as false, so these properties cannot tell off from unsupported.
            /// </summary>
            public bool on_record
            {
                get { return _on._record == (byte)ONOFF.ON; }
            }

            public bool on_panic
            {
                get { return _on._panic == (byte)ONOFF.ON; }
            }

            public bool on_archive
            {
                get { return _on._archive == (byte)ONOFF.ON; }
            }

            public bool on_clip
            {
                get { return _on._clip == (byte)ONOFF.ON; }
            }

            public bool on_play
            {
                get { return _on._play == (byte)ONOFF.ON; }
            }

            /// <summary>
            /// Per-activity bytes are kept as bytes rather than bools so that NOT_SUPPORT and other
            /// sentinels survive next to ON and OFF.
            /// </summary>
            public class OnStatus
            {
                public byte _record;             // on-recording status.
                public byte _panic;              // on-panic-recording status.
                public byte _archive;            // on-archiving status.
                public byte _clip;               // on-clipcopy status.
                public byte _play;               // is some playback in progress.

                /// <summary>
                /// Leaves every byte at 0, which reads as OFF; RecordStatus() calls reset
                /// afterwards to mark them unsupported instead.
                /// </summary>
                public OnStatus()
                {
                }

                public OnStatus(ref G2MONITORING_DEVICE_STATUS.RECORD_TYPE.ON_TYPE on)
                {
                    _record = on._record;
                    _panic = on._panic;
                    _archive = on._archive;
                    _clip = on._clip;
                    _play = on._play;
                }

                public void reset()
                {
                    _record = g2monitoring_device_status.NOT_SUPPORT;
                    _panic = g2monitoring_device_status.NOT_SUPPORT;
                    _archive = g2monitoring_device_status.NOT_SUPPORT;
                    _clip = g2monitoring_device_status.NOT_SUPPORT;
                    _play = g2monitoring_device_status.NOT_SUPPORT;
                }
            }
        }

        /// <summary>
        /// Leaves every field at its default, including null lists and a null _record and _health,
        /// so _record must be assigned before is_panic_recording or is_panic_record_not_use are
        /// called.
        /// </summary>
        public g2monitoring_device_status()
        {

        }

        /// <summary>
        /// Taking the native struct by ref avoids copying it at the call; each ToList below builds
        /// a new List&lt;byte&gt;, so later edits to these lists leave the source arrays untouched.
        /// </summary>
        public g2monitoring_device_status(ref G2MONITORING_DEVICE_STATUS status)
        {
            _site = status._site;
            _admin = status._admin;
            _version = (string)status._version;
            _connection = status._connection;
            _reason_disconnect = status._reason_disconnect;
            _authority = status._authority;
            _support_remote_panic_recording = status._support_remote_panic_recording;
            _valid = status._valid;
            _mac = status._mac;

            // The nested record and health data are converted by their own constructors, and
            // Health also walks the native disk array.
            _record = new RecordStatus(ref status._record);
            _health = new Health(ref status._health);

            _motion = status._motion.ToList<byte>();
            _alarm_in = status._alarm_in.ToList<byte>();
            _alarm_out = status._alarm_out.ToList<byte>();
            _alarm_in_network = status._alarm_in_network.ToList<byte>();
            _text_in = status._text_in.ToList<byte>();
            _object = status._object.ToList<byte>();
            _video_blind = status._video_blind.ToList<byte>();
            _video_analysis = status._video_analysis.ToList<byte>();
            _audio_detect = status._audio_detect.ToList<byte>();
            _trip_zone = status._trip_zone.ToList<byte>();
            _tamper = status._tamper.ToList<byte>();
            _face_detect = status._face_detect.ToList<byte>();
            _auto_tracking = status._auto_tracking.ToList<byte>();
            _network_alarm_in = status._network_alarm_in.ToList<byte>();
            _instant_record = status._instant_record.ToList<byte>();
            _pir = status._pir.ToList<byte>();
            _va_intrusion = status._va_intrusion.ToList<byte>();
            _va_loitering = status._va_loitering.ToList<byte>();
            _va_line_crossing = status._va_line_crossing.ToList<byte>();
            _va_crowd_detection = status._va_crowd_detection.ToList<byte>();
            _va_abandoned_object_detection = status._va_abandoned_object_detection.ToList<byte>();
            _va_removed_object_detection = status._va_removed_object_detection.ToList<byte>();
            _va_violence_detection = status._va_violence_detection.ToList<byte>();
            _va_fall_detection = status._va_fall_detection.ToList<byte>();
            _alarm_box_loss = status._alarm_box_loss.ToList<byte>();
            _intercom_call = status._intercom_call.ToList<byte>();
            _tampering_switch = status._tampering_switch.ToList<byte>();
        }

        /// <summary>
        /// True when any bit of the requested type is set in _authority; with _authority 6 (binary
        /// 110), a type value of 2 gives true and 1 gives false. A type with several bits passes if
        /// just one of them is granted.
        /// </summary>
        public bool is_authority(G2RAS_AUTHORITY.TYPE authority)
        {
            return (_authority & (int)authority) != 0;
        }

        /// <summary>
        /// Tests only the PANIC_NOT_USE bit (0x20) and ignores every other flag, so a mode of 0x21
        /// returns true.
        /// </summary>
        public bool is_panic_record_not_use()
        {
            return (_record._mode & (uint)RECORD_MODE.PANIC_NOT_USE) != 0;
        }

        /// <summary>
        /// Tests the PANIC_RECORDING bit (0x10): mode 0x11 returns true and mode 0x01 false,
        /// whatever the other bits hold.
        /// </summary>
        public bool is_panic_recording()
        {
            return (_record._mode & (uint)RECORD_MODE.PANIC_RECORDING) != 0;
        }

        /// <summary>
        /// Null, an empty list and a list whose first byte is NOT_VALUE all count as empty. The
        /// checks short-circuit, so state[0] is read only when an entry exists. Only the first byte
        /// is checked, so {0, 101} is not empty.
        /// </summary>
        public static bool is_empty_status(List<byte> state)
        {
            return state == null || state.Count == 0 || state[0] == NOT_VALUE;
        }

        /// <summary>
        /// Counts bytes up to, but not including, the first NOT_VALUE, or the whole array if none
        /// appears; null gives 0. For {1, 0, 101, 1} the loop stops at index 2 and returns 2,
        /// ignoring the byte after the sentinel.
        /// </summary>
        public static int length_of_status(byte[] state)
        {
            int i = 0;
            if (state != null)
            {
                foreach(byte ch in state)
                {
                    if (ch == NOT_VALUE)
                        break;
                    ++i;
                }
            }
            return i;
        }
#region "disk status"
        /// <summary>
        /// Managed form of one native storage entry. The enum-backed fields are stored as sbyte, so
        /// compare them through casts such as (sbyte)STATUS.STATUS_GOOD.
        /// </summary>
        public class DiskStatus
        {
            public short _id;                                       // disk number or id, -1 means it is invalid.
            public sbyte _type;                                     // disk type : DISK_TYPE
            public sbyte _status;                                   // operational status : STATUS
            public sbyte _usage;                                    // disk usage : HDD_USAGE
            public sbyte _raid_level;                               // raid level : RAID_LEVEL
            public sbyte _raid_status;                              // raid overall status : RAID_STATUS
            public string _description;                              // disk description
            public Smart _smart;
            public TemperatureInfo _temperature;

            public enum DISK_TYPE : int
            {
                DISK_TYPE_UNKNOWN   = 0,
                // physical disk
                DISK_TYPE_IDE_HDD   = 1,
                DISK_TYPE_SCSI_HDD  = 2,
                DISK_TYPE_USB_HDD   = 3,
                DISK_TYPE_IDE_CDRW  = 4,
                DISK_TYPE_IDE_DVDRW = 5,
                // logical disk
                DISK_TYPE_SW_RAID_DISK  = 6,       // software-raid device.
                DISK_TYPE_FLASH_MEMORY  = 7,       // dri-emmc device.
                DISK_TYPE_ESATA_HDD     = 8,
                DISK_TYPE_ISCSI_HDD     = 9,
                DISK_TYPE_CAMERA_SD_CARD= 10,
                DISK_TYPE_SMB_HDD		= 11,
            }

            public enum STATUS : int
            {
                /// <summary>
                /// The negative members need the signed sbyte fields used by DiskStatus, Smart and
                /// TemperatureInfo.
                /// </summary>
                STATUS_DISABLED     = -2,
                STATUS_UNSUPPORTED  = -1,
                STATUS_BAD = 0,
                STATUS_GOOD = 1
            }

            public enum HDD_USAGE :int
            {
                HDD_USAGE_NONE          = 0,
                HDD_USAGE_NOT_FORMATTED = 1,
                HDD_USAGE_NOT_USING     = 2,
                HDD_USAGE_RECORD        = 3,
                HDD_USAGE_ARCHIVE       = 4,
                HDD_USAGE_CLIP_COPY     = 5,
                HDD_USAGE_EXTERNAL      = 6,
                HDD_USAGE_OTHER         = 7         // not use for controlling.
            }

            public enum RAID_LEVEL :int
            {
                RAID_LEVEL_NONE = 0,
                RAID_LEVEL_0 = 1,
                RAID_LEVEL_1 = 2,
                RAID_LEVEL_2 = 3,
                RAID_LEVEL_3 = 4,
                RAID_LEVEL_4 = 5,
                RAID_LEVEL_5 = 6,
                RAID_LEVEL_6 = 7,
                RAID_LEVEL_0_1 = 8,
                RAID_LEVEL_1_0 = 9
            }

            public enum RAID_STATUS : int
            {
                RAID_STATUS_NORMAL = 0,
                RAID_STATUS_BROKEN = 1,
                RAID_STATUS_DEGRADE = 2,
                RAID_STATUS_BROKEN_DEGRADE = 3,

                RAID_STATUS_PAIR_DEGRADE = 4,   // only one pair is degrade.
                RAID_STATUS_BROKEN_DOUBLE = 5,  // the one of pair is broken, and another pair is degrade.
                RAID_STATUS_INIT_FAIL = 6,
                RAID_STATUS_ABNORMAL = 7,
                RAID_STATUS_REBUILDING = 8,
                RAID_STATUS_WAIT_REBUILDING = 9,
                RAID_STATUS_DEST_DEGRADE = 10
            }

            public class Smart
            {
                public sbyte _status;                               // S.M.A.R.T. : STATUS
                public Smart(ref G2MONITORING_DEVICE_STORAGE_STATUS.SMART_TYPE smart)
                {
                    _status = smart._status;
                }

                /// <summary>
                /// Without a native source, S.M.A.R.T. is reported as unsupported.
                /// </summary>
                public Smart()
                {
                    _status = (sbyte)STATUS.STATUS_UNSUPPORTED;
                }
            }

            public class TemperatureInfo
            {
                public sbyte _status;                                // temperature state for hardware operation: STATUS
                public sbyte _unit;                                  // temperature unit: TEMPERATURE_UNIT
                public float _temperature;                            // current temperature.

                public enum TemperatureUnit : int
                {
	                UNIT_CELSIUS		    = 0,
	                UNIT_FAHRENHEIT		    = 1
                }

                public TemperatureInfo(ref G2MONITORING_DEVICE_STORAGE_STATUS.TEMPERATURE_TYPE temp)
                {
                    _status = temp._status;
                    _unit = temp._unit;
                    _temperature = temp._temperature;
                }

                /// <summary>
                /// Without a native source the sensor is disabled, with 0.0 degrees Celsius, so
                /// check _status before reading _temperature.
                /// </summary>
                public TemperatureInfo()
                {
                    _status = (sbyte)STATUS.STATUS_DISABLED;
                    _unit = (sbyte)TemperatureUnit.UNIT_CELSIUS;
                    _temperature = 0.0f;
                }
            }

            /// <summary>
            /// Assigns the native fields one by one and converts the nested S.M.A.R.T. and
            /// temperature structures into their own managed objects.
            /// </summary>
            public DiskStatus(ref G2MONITORING_DEVICE_STORAGE_STATUS storage)
            {
                _id = storage._id;
                _type = storage._type;
                _status = storage._status;
                _usage = storage._usage;
                _raid_level = storage._raid_level;
                _raid_status = storage._raid_status;
                _description = (string)storage._description;
                _smart = new Smart(ref storage._smart);
                _temperature = new TemperatureInfo(ref storage._temperature);
            }

            /// <summary>
            /// The defaults describe an invalid disk: id -1, unknown type and unsupported status.
            /// _description, _smart and _temperature stay null here, unlike after the native
            /// constructor.
            /// </summary>
            public DiskStatus()
            {
                _id = -1;
                _type = (sbyte)DISK_TYPE.DISK_TYPE_UNKNOWN;
                _status = (sbyte)STATUS.STATUS_UNSUPPORTED;
                _usage = (sbyte)HDD_USAGE.HDD_USAGE_NONE;
                _raid_level = (sbyte)RAID_LEVEL.RAID_LEVEL_NONE;
                _raid_status = (sbyte)RAID_STATUS.RAID_STATUS_NORMAL;
            }
        }
#endregion
#region "device health summary"
        /// <summary>
        /// Device-wide health: per-unit byte lists for cameras, camera recording, sensors, text
        /// inputs and fans, plus one DiskStatus per storage entry.
        /// </summary>
        public class Health
        {
            public long _record;
            public List<byte> _cameras;
            public List<byte> _cameras_record;
            public List<byte> _sensors;
            public List<byte> _textins;
            public List<byte> _fans;
            public List<DiskStatus> _storage;
            public Health(ref G2MONITORING_DEVICE_STATUS.HEALTH_TYPE health)
            {
                _record = health._record;
                _cameras = health._cameras.ToList<byte>();
                _cameras_record = health._cameras_record.ToList<byte>();
                _sensors = health._sensors.ToList<byte>();
                _textins = health._textins.ToList<byte>();
                _fans = health._fans.ToList<byte>();
                _storage = new List<DiskStatus>();

                // The disk entries sit in native memory as _len structures laid out back to back
                // from _bunch, so entry i starts at _bunch plus i times the structure size; with a
                // 40-byte structure the third entry is read at offset 80. A zero _len leaves
                // _storage empty, and _bunch must point to all _len entries while this loop runs.
                for (int i = 0, l = (int)health._storage._len; i < l; i++)
                {
                    // PtrToStructure marshals each entry into a new managed structure, which
                    // DiskStatus then reads by ref.
                    G2MONITORING_DEVICE_STORAGE_STATUS item = (G2MONITORING_DEVICE_STORAGE_STATUS)Marshal.PtrToStructure((IntPtr)(health._storage._bunch.ToInt64() + i * Marshal.SizeOf(typeof(G2MONITORING_DEVICE_STORAGE_STATUS))), typeof(G2MONITORING_DEVICE_STORAGE_STATUS));
                    _storage.Add(new DiskStatus(ref item));
                }
            }
        }
#endregion
    };
}
