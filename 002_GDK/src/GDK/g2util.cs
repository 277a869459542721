/*
 * Declares callback interfaces through which the GDK reports connection changes, streamed frames,
 * status data and log records, with each interface grouping the callbacks for one kind of session.
 * Most methods take an int handle, and the session-style ones also take an int channel, so an
 * implementer serving several sessions can tell them apart. The monitor interface uses a handle
 * and a service GUID instead, and the NAT interface takes neither. Struct payloads are passed by
 * ref, which hands the implementer the caller's variable rather than a copy, so any writes to it
 * are visible to the caller. An implementer must supply every method, so adding a member here
 * breaks each existing implementation.
 */
using System;
using System.Collections.Generic;

namespace GDK
{
    #region GENERAL_STRUCTURES
    /// <summary>
    /// The product-info request callback carries nothing beyond the handle and channel, so an
    /// implementer must find any further context from those two identifiers.
    /// </summary>
    public interface g2app_frame_relay_listener
    {
        void on_g2app_frame_relay_connected(int handle, int channel);
        void on_g2app_frame_relay_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);
        void on_g2app_frame_relay_receive_request_site_product_info(int handle, int channel);
    };
    /// <summary>
    /// Unlike the relay client interface, the site callbacks add a G2STRING_64 site passed by ref,
    /// so one handle and channel can report on many sites, told apart by that value. The
    /// site-disconnected reason is a plain int rather than a G2DISCONNECT_REASON.TYPE.
    /// </summary>
    public interface g2app_frame_relay_server_listener
    {
        void on_g2app_frame_relay_server_connected(int handle, int channel);
        void on_g2app_frame_relay_server_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);
        void on_g2app_frame_relay_server_receive_site_connected(int handle, int channel, ref G2STRING_64 site);
        void on_g2app_frame_relay_server_receive_site_disconnected(int handle, int channel, ref G2STRING_64 site, int reason);
        void on_g2app_frame_relay_server_receive_site_product_info(int handle, int channel, ref G2STRING_64 site, ref G2_PRODUCT_INFO pi);
        void on_g2app_frame_relay_server_receive_site_frame_data(int handle, int channel, ref G2STRING_64 site, ref G2FRAME frame);
    };
    /// <summary>
    /// This is the largest interface here. Every method still needs a body, which may be empty,
    /// even when an implementer cares about only a few of the notifications.
    /// </summary>
    public interface g2backup_listener
    {
        void on_g2backup_connected(int handle, int channel, ref G2GUID site);
        void on_g2backup_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);

        void on_g2backup_receive_backup_site_result(int handle, int channel, ref G2BACKUP_SITE_RESULT result);
        /// <summary>
        /// Channel lists arrive as G2BACKUP_CHANNEL_INFO arrays, and the no-recorded-data response
        /// below reuses the same array type.
        /// </summary>
        void on_g2backup_receive_record_channels(int handle, int channel, G2BACKUP_CHANNEL_INFO[] channels);

        /// <summary>
        /// Each time-info callback carries one ref G2RECORD_TIME_INFO, while load_end carries only
        /// a resolution and a command. An implementer that needs the whole set must gather it from
        /// the per-record calls.
        /// </summary>
        void on_g2backup_receive_record_time_info_load(int handle, int channel, ref G2RECORD_TIME_INFO rti);
        void on_g2backup_receive_record_time_info_load_end(int handle, int channel, G2RECORD_TIME_INFO.RESOLUTION resolution, G2RECORD_TIME_INFO.COMMAND command);

        void on_g2backup_receive_response_no_recorded_data(int handle, int channel, G2BACKUP_CHANNEL_INFO[] channels);
        void on_g2backup_receive_frame_data(int handle, int channel, ref G2FRAME frame);
        void on_g2backup_receive_text_in(int handle, int channel, ref G2TEXT_IN textIn);

        /// <summary>
        /// The begin, end and speed-changed notifications all take a G2PLAYER.COMMAND_AND_SPEED
        /// value. The frame-not-found callback instead takes the G2SPOT concerned and a
        /// G2PLAYER.PRECISION.
        /// </summary>
        void on_g2backup_receive_notify_command_begin(int handle, int channel, G2PLAYER.COMMAND_AND_SPEED command);
        void on_g2backup_receive_notify_command_end(int handle, int channel, G2PLAYER.COMMAND_AND_SPEED command);
        void on_g2backup_receive_notify_play_speed_changed(int handle, int channel, G2PLAYER.COMMAND_AND_SPEED speed);
        void on_g2backup_receive_notify_frame_not_found(int handle, int channel, ref G2SPOT spot, G2PLAYER.PRECISION precision);
        void on_g2backup_receive_notify_out_of_scope(int handle, int channel, G2PLAYER.OUT_OF_SCOPE playtype);
        void on_g2backup_receive_notify_player_error(int handle, int channel, G2PLAYER.PLAYER_ERROR errorcode);

        void on_g2backup_receive_scope_list(int handle, int channel, G2SCOPE[] scopes, G2PLAY_SCOPE_TYPE.TYPE type);
        void on_g2backup_receive_spot_list(int handle, int channel, G2SPOT[] spots);
        void on_g2backup_receive_no_recorded_data(int handle, int channel);

        /// <summary>
        /// Each log kind below has the same four-method shape: a load callback with one record by
        /// ref, plus end, fail and stop callbacks that carry only the handle and channel. The three
        /// closing callbacks therefore tell how a load finished but never carry a record.
        /// </summary>
        void on_g2backup_receive_event_log_load(int handle, int channel, ref G2EVENT_LOG log);
        void on_g2backup_receive_event_log_load_end(int handle, int channel);
        void on_g2backup_receive_event_log_load_fail(int handle, int channel);
        void on_g2backup_receive_event_log_load_stop(int handle, int channel);

        void on_g2backup_receive_text_in_log_load(int handle, int channel, ref G2EVENT log);
        void on_g2backup_receive_text_in_log_load_end(int handle, int channel);
        void on_g2backup_receive_text_in_log_load_fail(int handle, int channel);
        void on_g2backup_receive_text_in_log_load_stop(int handle, int channel);

        void on_g2backup_receive_service_log_load(int handle, int channel, ref G2SYSTEM_LOG log);
        void on_g2backup_receive_service_log_load_end(int handle, int channel);
        void on_g2backup_receive_service_log_load_fail(int handle, int channel);
        void on_g2backup_receive_service_log_load_stop(int handle, int channel);

        void on_g2backup_receive_debug_log_load(int handle, int channel, ref G2DEBUG_LOG log);
        void on_g2backup_receive_debug_log_load_end(int handle, int channel);
        void on_g2backup_receive_debug_log_load_fail(int handle, int channel);
        void on_g2backup_receive_debug_log_load_stop(int handle, int channel);

        /// <summary>
        /// prepare is a plain bool passed by value, so unlike the monitor reconnect callback,
        /// nothing the implementer does here reaches the caller through the parameter.
        /// </summary>
        void on_g2backup_require_prepare_rollback(int handle, int channel, bool prepare);

        void on_g2backup_probe_session_profile(int handle, int channel, ref G2PROBE_SESSION_PROFILE probe);
    };
    /// <summary>
    /// The success callback carries a G2DISCONNECT_REASON.TYPE alongside the product info. The
    /// failed callback carries only the reason, and canceled carries neither.
    /// </summary>
    public interface g2device_info_listener
    {
        void on_g2device_info_receive_product_info(int handle, int channel, G2DISCONNECT_REASON.TYPE reason, ref G2_PRODUCT_INFO pi);
        void on_g2device_info_failed(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);
        void on_g2device_info_canceled(int handle, int channel);
    };
    /// <summary>
    /// This is the only callback in the file without a handle or a channel, so its arguments alone
    /// cannot show which session produced it. The NAT type comes as its own G2NAT_INFO.TYPE
    /// argument next to the ref G2NAT_INFO.
    /// </summary>
    public interface g2fen_listener
    {
        void on_g2fen_nat_type_discovered(G2NAT_INFO.TYPE type, ref G2NAT_INFO ni);
    };
    public interface g2live_listener
    {
        void on_g2live_connected(int handle, int channel);
        void on_g2live_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);

        /// <summary>
        /// Stream channels arrive as a Dictionary keyed by G2GUID rather than as an array, so an
        /// implementer can look up a channel's G2LIVE_CHANNEL_INFO by its GUID.
        /// </summary>
        void on_g2live_receive_stream_channels(int handle, int channel, Dictionary<G2GUID, G2LIVE_CHANNEL_INFO> chs);

        void on_g2live_receive_camera_status(int handle, int channel, G2LIVE_CAMERA_STATUS[] bunch);

        void on_g2live_receive_frame_data(int handle, int channel, ref G2FRAME frame);

        void on_g2live_receive_text_in(int handle, int channel, ref G2TEXT_IN data);

        void on_g2live_receive_event(int handle, int channel, ref G2EVENT_INFO ei);

        void on_g2live_receive_ptz_menu(int handle, int channel, ref G2LIVE_PTZ_MENU menu);

        void on_g2live_receive_ptz_preset(int handle, int channel, ref G2LIVE_PTZ_PRESET preset);

        /// <summary>
        /// Service logs, and the debug logs further down, use the same load, end, fail and stop
        /// shape as in the backup interface.
        /// </summary>
        void on_g2live_receive_service_log_load(int handle, int channel, ref G2SYSTEM_LOG log);
        void on_g2live_receive_service_log_load_end(int handle, int channel);
        void on_g2live_receive_service_log_load_fail(int handle, int channel);
        void on_g2live_receive_service_log_load_stop(int handle, int channel);

        /// <summary>
        /// These device callbacks identify the device only by a ref G2GUID root, so an implementer
        /// needs its own mapping from root to any state it keeps per device.
        /// </summary>
        void on_g2live_receive_audio_out_not_available(int handle, int channel, ref G2GUID root);
        void on_g2live_receive_notify_append_device(int handle, int channel, ref G2GUID root);
        void on_g2live_receive_notify_remove_device(int handle, int channel, ref G2GUID root);

        void on_g2live_receive_network_alarm_result(int handle, int channel, ref G2GUID root, ref G2LIVE_NETWORK_ALARM_RESULT result);

        /// <summary>
        /// The streaming callbacks identify the stream with an extra int channelext. The capturing
        /// callbacks instead name a root GUID and an int camera.
        /// </summary>
        void on_g2live_sound_streaming_started(int handle, int channel, int channelext);
        void on_g2live_sound_streaming_stopped(int handle, int channel, int channelext);
        void on_g2live_sound_capturing_started(int handle, int channel, ref G2GUID root, int camera);
        void on_g2live_sound_capturing_stopped(int handle, int channel, ref G2GUID root, int camera);

        void on_g2live_probe_session_profile(int handle, int channel, ref G2PROBE_SESSION_PROFILE probe);
        void on_g2live_receive_debug_log_load(int handle, int channel, ref G2DEBUG_LOG log);
        void on_g2live_receive_debug_log_load_end(int handle, int channel);
        void on_g2live_receive_debug_log_load_fail(int handle, int channel);
        void on_g2live_receive_debug_log_load_stop(int handle, int channel);
    };
    /// <summary>
    /// Callbacks here take a handle and, where a service is involved, a ref G2GUID, but never a
    /// channel. The status_ methods repeat the connected, disconnected and event shapes under their
    /// own names.
    /// </summary>
    public interface g2monitor_listener
    {
        void on_g2monitor_connected(int handle, ref G2GUID service);
        void on_g2monitor_disconnected(int handle, ref G2GUID service, G2DISCONNECT_REASON.TYPE reason);

        /// <summary>
        /// reconnect is the only bool passed by ref in this file. The implementer's answer is
        /// whatever value it leaves in reconnect when the call returns.
        /// </summary>
        void on_g2monitor_require_reconnect(int handle, ref G2GUID service, ref bool reconnect);

        void on_g2monitor_receive_event(int handle, ref G2EVENT_INFO ei);
        void on_g2monitor_receive_service_log_load(int handle, ref G2SYSTEM_LOG log);
        void on_g2monitor_receive_service_log_load_end(int handle);
        void on_g2monitor_receive_service_log_load_fail(int handle);
        void on_g2monitor_receive_service_log_load_stop(int handle);

        void on_g2monitor_status_connected(int handle, ref G2GUID service);
        void on_g2monitor_status_disconnected(int handle, ref G2GUID service, G2DISCONNECT_REASON.TYPE reason);

        /// <summary>
        /// Status comes as a g2monitoring_device_status array and health as a
        /// G2MONITORING_DEVICE_HEALTH array, each delivered in a single call.
        /// </summary>
        void on_g2monitor_status_receive_device_status(int handle, g2monitoring_device_status[] status);
        void on_g2monitor_status_receive_device_health(int handle, G2MONITORING_DEVICE_HEALTH[] health);
        void on_g2monitor_status_receive_event(int handle, ref G2EVENT_INFO ei);

        void on_g2monitor_receive_debug_log_load(int handle, ref G2DEBUG_LOG log);
        void on_g2monitor_receive_debug_log_load_end(int handle);
        void on_g2monitor_receive_debug_log_load_fail(int handle);
        void on_g2monitor_receive_debug_log_load_stop(int handle);
    };

    /// <summary>
    /// Combines playback-style notifications, shaped like those of the backup interface, with a
    /// group of clipcopy callbacks.
    /// </summary>
    public interface g2search_g2_listener_saver
    {
        void on_g2search_g2_saver_connected(int handle, int channel);
        void on_g2search_g2_saver_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);

        void on_g2search_g2_saver_receive_frame_data(int handle, int channel, ref G2FRAME frame);
        void on_g2search_g2_saver_receive_notify_out_of_scope(int handle, int channel, G2PLAYER.OUT_OF_SCOPE status);
        void on_g2search_g2_saver_receive_notify_get_rollback_info(int handle, int channel, ref G2ROLLBACK_INFO rbi);
        void on_g2search_g2_saver_receive_notify_player_error(int handle, int channel, G2PLAYER.PLAYER_ERROR error);
        /// <summary>
        /// type arrives here as a plain int, whereas the backup interface receives it as a
        /// G2PLAY_SCOPE_TYPE.TYPE. A cast is needed to compare the two.
        /// </summary>
        void on_g2search_g2_saver_receive_scope_list(int handle, int channel, G2SCOPE[] scopes, int type);
        void on_g2search_g2_saver_receive_no_recorded_data(int handle, int channel);

        /// <summary>
        /// csi is a ref G2CLIPCOPY_SIZE_INFO that comes with a G2CLIPCOPY_STATUS.TYPE and a uint
        /// progress.
        /// </summary>
        void on_g2search_g2_saver_receive_clipcopy_size(int handle, int channel, G2CLIPCOPY_STATUS.TYPE status, ref G2CLIPCOPY_SIZE_INFO csi, uint progress);
        /// <summary>
        /// The data arrives as a raw IntPtr rather than a managed array, together with a ulong
        /// offset and a uint size. Reading it needs marshalling, such as Marshal.Copy, with size as
        /// the length.
        /// </summary>
        void on_g2search_g2_saver_receive_clipcopy_data(int handle, int channel, ulong offset, uint size, IntPtr data, uint progress);
        void on_g2search_g2_saver_receive_clipcopy_set_password(int handle, int channel, uint result);
        void on_g2search_g2_saver_receive_clipcopy_canceled(int handle, int channel, G2CLIPCOPY_ERROR.TYPE error);
        /// <summary>
        /// Job and section callbacks each carry num and total as uint, which lets an implementer
        /// show a position such as 2 of 5. The job callbacks also say which G2CLIPCOPY_JOB.TYPE
        /// applies.
        /// </summary>
        void on_g2search_g2_saver_receive_clipcopy_job_started(int handle, int channel, G2CLIPCOPY_JOB.TYPE job, uint num, uint total);
        void on_g2search_g2_saver_receive_clipcopy_job_finished(int handle, int channel, G2CLIPCOPY_JOB.TYPE job, uint num, uint total);
        void on_g2search_g2_saver_receive_clipcopy_section_begin(int handle, int channel, uint num, uint total);
        void on_g2search_g2_saver_receive_clipcopy_section_end(int handle, int channel, uint num, uint total);
    };
    #endregion
};
