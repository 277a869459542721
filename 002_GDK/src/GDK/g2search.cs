/*
 * Declares two callback interfaces that an application implements to receive notifications from
 * the GDK. Every method returns void and takes a handle and a channel first. In
 * g2search_g2_listener_sole, every member except the connect and disconnect pair also takes a
 * camera number. In g2watch_listener, only some members do. Neither interface declares an order of
 * calls, and nothing here states which thread invokes the callbacks.
 */
namespace GDK
{
	/// <summary>
	/// Because each callback carries the handle and channel it concerns, one implementation can
	/// tell apart notifications that come from different handles and channels.
	/// </summary>
	public interface g2watch_listener
	{
		void on_g2watch_connected(int handle, int channel);
		void on_g2watch_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);
		/// <summary>
		/// Parameters marked ref are passed by reference, so the handler works on the caller's
		/// variable itself, and any assignment to it inside the handler changes the caller's copy.
		/// </summary>
		void on_g2watch_receive_frame_data(int handle, int channel, ref G2FRAME frame);
		void on_g2watch_receive_audio_data(int handle, int channel, ref G2FRAME frame);
		void on_g2watch_receive_event(int handle, int channel, ref G2EVENT_INFO ei);
		void on_g2watch_receive_device_status(int handle, int channel, ref G2DEVICE_STATUS status);
		/// <summary>
		/// The PTZ preset, PTZ menu and camera title callbacks add a camera number to handle and
		/// channel.
		/// </summary>
		void on_g2watch_receive_ptz_preset(int handle, int channel, int camera, ref G2LIVE_PTZ_PRESET preset);
		void on_g2watch_receive_ptz_menu(int handle, int channel, int camera, ref G2LIVE_PTZ_MENU menu);
		void on_g2watch_receive_camera_title_idr(int handle, int channel, int camera, string title);
		void on_g2watch_receive_text_in(int handle, int channel, ref G2TEXT_IN data);
		void on_g2watch_receive_network_camera_information(int handle, int channel);
		void on_g2watch_receive_audio_out_not_available(int handle, int channel);
		/// <summary>
		/// The status form delivers both the current control values and their range by reference.
		/// </summary>
		void on_g2watch_receive_command_result_control_color_status(int handle, int channel, int camera, ref G2LIVE_COMMAND_CONTROL_COLOR control, ref G2LIVE_COMMAND_CONTROL_COLOR_RANGE range);
		/// <summary>
		/// The result form delivers the control values together with a result code passed by value.
		/// </summary>
		void on_g2watch_receive_command_result_control_color(int handle, int channel, int camera, ref G2LIVE_COMMAND_CONTROL_COLOR control, G2LIVE_COMMAND_RESULT.TYPE result);
		void on_g2watch_receive_command_result_control_ptz_status(int handle, int channel, int camera, ref G2LIVE_COMMAND_CONTROL_PTZ control, ref G2LIVE_COMMAND_CONTROL_PTZ_RANGE range);
		/// <summary>
		/// Unlike the colour counterpart, the PTZ result form carries only the result code and no
		/// control values.
		/// </summary>
		void on_g2watch_receive_command_result_control_ptz(int handle, int channel, int camera, G2LIVE_COMMAND_RESULT.TYPE result);
		void on_g2watch_receive_network_alarm_result(int handle, int channel, ref G2LIVE_NETWORK_ALARM_RESULT result);
		void on_g2watch_receive_elevator_status_info_response(int handle, int channel, uint seq_number);
		/// <summary>
		/// Start and status both deliver a per-channel status array alongside the result, while
		/// stop delivers only the result.
		/// </summary>
		void on_g2watch_receive_instant_recording_start(int handle, int channel, G2INSTANT_RECORDING_RESULT.TYPE result, G2INSTANT_RECORDING_CHANNEL_STATUS[] status);
		void on_g2watch_receive_instant_recording_stop(int handle, int channel, G2INSTANT_RECORDING_RESULT.TYPE result);
		void on_g2watch_receive_instant_recording_status(int handle, int channel, G2INSTANT_RECORDING_RESULT.TYPE result, G2INSTANT_RECORDING_CHANNEL_STATUS[] status);
		void on_g2watch_receive_rds_remote_control(int handle, int channel, ref G2LIVE_RDS_REMOTE_CONTROL_RESPONSE resp);
		void on_g2watch_receive_rest_api(int handle, int channel, ref G2REST_API_RESPONSE resp);
		void on_g2watch_receive_gps_data(int handle, int channel, ref G2EVENT gps_data);
		void on_g2watch_audio_streaming_started(int handle, int channel, int camera);
		void on_g2watch_audio_streaming_stopped(int handle, int channel, int camera);
		void on_g2watch_audio_capturing_started(int handle, int channel, int camera);
		void on_g2watch_audio_capturing_stopped(int handle, int channel, int camera);
		void on_g2watch_probe_session_profile(int handle, int channel, ref G2PROBE_SESSION_PROFILE probe);
		/// <summary>
		/// The audio-out-open callback carries codec info, an availability flag and a count, while
		/// the codec-info callback below carries the same codec info and count but no flag.
		/// </summary>
		void on_g2watch_si_fns_receive_audio_out_open(int handle, int channel, ref G2AUDIO_CODEC_INFO ci, bool available, int num);
		void on_g2watch_si_fns_receive_audio_codec_info(int handle, int channel, ref G2AUDIO_CODEC_INFO ci, int num);
	}
	/// <summary>
	/// Connection, record-time, playback-notification and list callbacks for a search session, each
	/// keyed by handle, channel and, past the connect pair, camera.
	/// </summary>
	public interface g2search_g2_listener_sole
	{
			void on_g2search_g2_sole_connected(int handle, int channel);
		void on_g2search_g2_sole_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);
		void on_g2search_g2_sole_query_options_player(int handle, int channel, int camera, ref G2SEARCH_G2_OPTIONS_PLAYER options);
		void on_g2search_g2_sole_receive_record_time_info_load(int handle, int channel, int camera, ref G2RECORD_TIME_INFO rti);
		/// <summary>
		/// The end callback carries only a resolution value and no G2RECORD_TIME_INFO of its own.
		/// </summary>
		void on_g2search_g2_sole_receive_record_time_info_load_end(int handle, int channel, int camera, G2RECORD_TIME_INFO.RESOLUTION resolution);
		void on_g2search_g2_sole_receive_frame_data(int handle, int channel, int camera, ref G2FRAME frame);
		void on_g2search_g2_sole_receive_text_in(int handle, int channel, int camera, ref G2EVENT ei);
		void on_g2search_g2_sole_receive_event(int handle, int channel, int camera, ref G2EVENT ei);
		/// <summary>
		/// Begin, end and speed-changed all report the same G2PLAYER.COMMAND_AND_SPEED type, so a
		/// handler can compare the values across the three.
		/// </summary>
		void on_g2search_g2_sole_receive_notify_command_begin(int handle, int channel, int camera, G2PLAYER.COMMAND_AND_SPEED command);
		void on_g2search_g2_sole_receive_notify_command_end(int handle, int channel, int camera, G2PLAYER.COMMAND_AND_SPEED command);
		void on_g2search_g2_sole_receive_notify_play_speed_changed(int handle, int channel, int camera, G2PLAYER.COMMAND_AND_SPEED speed);
		/// <summary>
		/// Carries the G2SPOT that was sought and the G2PLAYER.PRECISION it was sought with.
		/// </summary>
		void on_g2search_g2_sole_receive_notify_frame_not_found(int handle, int channel, int camera, G2SPOT spot, G2PLAYER.PRECISION precision);
		void on_g2search_g2_sole_receive_notify_out_of_scope(int handle, int channel, int camera, G2PLAYER.OUT_OF_SCOPE status);
		void on_g2search_g2_sole_receive_notify_get_rollback_info(int handle, int channel, int camera, ref G2ROLLBACK_INFO rbi);
		void on_g2search_g2_sole_receive_notify_player_error(int handle, int channel, int camera, G2PLAYER.PLAYER_ERROR error);
		/// <summary>
		/// Scope and spot lists each arrive whole, as one array per call.
		/// </summary>
		void on_g2search_g2_sole_receive_scope_list(int handle, int channel, int camera, G2SCOPE[] scopes);
		void on_g2search_g2_sole_receive_spot_list(int handle, int channel, int camera, G2SPOT[] spots);
		void on_g2search_g2_sole_receive_no_recorded_data(int handle, int channel, int camera);
		void on_g2search_g2_sole_require_prepare_rollback(int handle, int channel, int camera, bool prepare);
	}
}
