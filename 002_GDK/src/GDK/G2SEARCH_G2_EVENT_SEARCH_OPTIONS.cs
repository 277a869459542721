/*
 * Holds the options for an event search: a unit count, a direction, a union flag, a scope, and one
 * G2CHANNEL_SET per event kind. As a struct with the default sequential layout and MarshalAs
 * attributes, its declaration order fixes the marshaled field order, so fields must not be
 * reordered. clear_channels empties every channel set by zeroing its length, and leaves the count,
 * direction, flag and scope untouched.
 */
using System.Runtime.InteropServices;

namespace GDK
{
  public struct G2SEARCH_G2_EVENT_SEARCH_OPTIONS
  {
    /// <summary>
    /// Values for _direction, which stores them as a plain int, so assign (int)DIRECTION.FORWARD or
    /// (int)DIRECTION.BACKWARD, that is 1 or -1.
    /// </summary>
    public enum DIRECTION
    {
      BACKWARD = -1,
      FORWARD = 1,
    }
    public int _unit_count;
    public int _direction;
    /// <summary>
    /// Marshaled as a single byte rather than the default four-byte Win32 BOOL, so this field takes
    /// one byte in the marshaled layout.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool _union_result;
    public G2SCOPE _scope;
    /// <summary>
    /// Each channel set from here down has its own _len, which clear_channels resets. A set added
    /// here must also be added there, or it keeps its old length after clearing.
    /// </summary>
    public G2CHANNEL_SET _alarm_in;
    public G2CHANNEL_SET _motion;
    public G2CHANNEL_SET _object_detection;
    public G2CHANNEL_SET _video_loss;
    public G2CHANNEL_SET _video_blind;
    public G2CHANNEL_SET _text_in;
    public G2CHANNEL_SET _record;
    public G2CHANNEL_SET _system_events;
    public G2CHANNEL_SET _car_events;
    public G2CHANNEL_SET _network_alarm;
    public G2CHANNEL_SET _audio;
    public G2CHANNEL_SET _trip_zone;
    public G2CHANNEL_SET _tamper;
    public G2CHANNEL_SET _video_analytics;
    public G2CHANNEL_SET _face_detection;
    public G2CHANNEL_SET _instant_record;
    public G2CHANNEL_SET _camera_record_bad;
    public G2CHANNEL_SET _camera_fan_error;
    public G2CHANNEL_SET _pir;
    public G2CHANNEL_SET _queue_max_object_exceed;
    public G2CHANNEL_SET _queue_max_wait_time_exceed;
    public G2CHANNEL_SET _va_loss;
    public G2CHANNEL_SET _anpr;
    public G2CHANNEL_SET _auto_tracking;
    public G2CHANNEL_SET _nvr_failover;
    public G2CHANNEL_SET _alarm_box_loss;
    public G2CHANNEL_SET _va_intrusion;
    public G2CHANNEL_SET _va_loitering;
    public G2CHANNEL_SET _va_line_crossing;
    public G2CHANNEL_SET _va_fall_detection;
    public G2CHANNEL_SET _radio_metry_alarm;
    public G2CHANNEL_SET _va_exceed_occupancy_limit;
    public G2CHANNEL_SET _va_crowd_detection;
    public G2CHANNEL_SET _va_crowd_detection_camera;
    public G2CHANNEL_SET _va_social_distancing_violation;
    public G2CHANNEL_SET _va_mask_rule_violation;
    public G2CHANNEL_SET _va_queue_congestion_level_high;
    public G2CHANNEL_SET _va_abandoned_object_detection;
    public G2CHANNEL_SET _va_violence_detection;
    public G2CHANNEL_SET _va_removed_object_detection;
    public G2CHANNEL_SET _va_fire_detection;
    public G2CHANNEL_SET _va_explosion_detection;
    public G2CHANNEL_SET _va_rockfall_detection;
    public G2CHANNEL_SET _intercom_call;
    public G2CHANNEL_SET _intercom_call_to_server;
    public G2CHANNEL_SET _intercom_missed_call;
    public G2CHANNEL_SET _tampering_switch;
    public G2CHANNEL_SET _spc_motion_xor_trip_zone;

    /// <summary>
    /// Only the _len field of each set is set to zero, and whatever else a set holds is left as it
    /// is. Running this twice gives the same result as running it once.
    /// </summary>
    public void clear_channels()
    {
      _alarm_in._len = 0u;
      _motion._len = 0u;
      _object_detection._len = 0u;
      _video_loss._len = 0u;
      _video_blind._len = 0u;
      _text_in._len = 0u;
      _record._len = 0u;
      _system_events._len = 0u;
      _car_events._len = 0u;
      _network_alarm._len = 0u;
      _audio._len = 0u;
      _trip_zone._len = 0u;
      _tamper._len = 0u;
      _video_analytics._len = 0u;
      _face_detection._len = 0u;
      _instant_record._len = 0u;
      _camera_record_bad._len = 0u;
      _camera_fan_error._len = 0u;
      _pir._len = 0u;
      _queue_max_object_exceed._len = 0u;
      _queue_max_wait_time_exceed._len = 0u;
      _va_loss._len = 0u;
      _anpr._len = 0u;
      _auto_tracking._len = 0u;
      _nvr_failover._len = 0u;
      _alarm_box_loss._len = 0u;
      _va_intrusion._len = 0u;
      _va_loitering._len = 0u;
      _va_line_crossing._len = 0u;
      _va_fall_detection._len = 0u;
      _radio_metry_alarm._len = 0u;
      _va_exceed_occupancy_limit._len = 0u;
      _va_crowd_detection._len = 0u;
      _va_crowd_detection_camera._len = 0u;
      _va_social_distancing_violation._len = 0u;
      _va_mask_rule_violation._len = 0u;
      _va_queue_congestion_level_high._len = 0u;
      _va_abandoned_object_detection._len = 0u;
      _va_violence_detection._len = 0u;
      _va_removed_object_detection._len = 0u;
      _va_fire_detection._len = 0u;
      _va_explosion_detection._len = 0u;
      _va_rockfall_detection._len = 0u;
      _intercom_call._len = 0u;
      _intercom_call_to_server._len = 0u;
      _intercom_missed_call._len = 0u;
      _tampering_switch._len = 0u;
      _spc_motion_xor_trip_zone._len = 0u;
    }
  }
}
