/*
 * Declares the callbacks for a recorded-video search session; each one gets the session handle and
 * channel first. Option queries and the session profile probe pass their struct by ref, so values
 * an implementation sets reach the caller. Record time info arrives as single structs closed by a
 * load-end call, and every log or record load reports through an _end and a _stop variant that
 * share one signature and carry a G2EVENT array.
 */
namespace GDK
{
	/// <summary>
	/// Callbacks of a recorded-video search session (g2search_g2). Clip copy replies come through
	/// g2search_g2_listener_saver instead, once one is set with set_invoke_saver.
	/// </summary>
	public interface g2search_g2_listener
	{
		void on_g2search_g2_connected(int handle, int channel);
		void on_g2search_g2_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);
		void on_g2search_g2_query_options_search_base(int handle, int channel, ref G2SEARCH_G2_OPTIONS_SEARCH_BASE options);
		/// <summary>
		/// Same ref passing as the search base options.
		/// </summary>
		void on_g2search_g2_query_options_player(int handle, int channel, ref G2SEARCH_G2_OPTIONS_PLAYER options);
		void on_g2search_g2_receive_record_time_info_load(int handle, int channel, ref G2RECORD_TIME_INFO rti);
		/// <summary>
		/// Closes a record time info load and names the resolution and command it used.
		/// </summary>
		void on_g2search_g2_receive_record_time_info_load_end(int handle, int channel, G2RECORD_TIME_INFO.RESOLUTION resolution, G2RECORD_TIME_INFO.COMMAND command);
		/// <summary>
		/// frame._data belongs to the sender and lives only for this call, so copy data_size bytes
		/// from it before returning.
		/// </summary>
		void on_g2search_g2_receive_frame_data(int handle, int channel, ref G2FRAME frame);
		void on_g2search_g2_receive_text_in(int handle, int channel, ref G2EVENT ei);
		void on_g2search_g2_receive_event(int handle, int channel, ref G2EVENT ei);
		void on_g2search_g2_receive_anpr(int handle, int channel, ref G2EVENT ei);
		void on_g2search_g2_receive_notify_command_begin(int handle, int channel, G2PLAYER.COMMAND_AND_SPEED command);
		void on_g2search_g2_receive_notify_command_end(int handle, int channel, G2PLAYER.COMMAND_AND_SPEED command);
		void on_g2search_g2_receive_notify_play_speed_changed(int handle, int channel, G2PLAYER.COMMAND_AND_SPEED speed);
		/// <summary>
		/// spot comes by value, so it may be kept after the call returns.
		/// </summary>
		void on_g2search_g2_receive_notify_frame_not_found(int handle, int channel, G2SPOT spot, G2PLAYER.PRECISION precision);
		void on_g2search_g2_receive_notify_out_of_scope(int handle, int channel, G2PLAYER.OUT_OF_SCOPE status);
		/// <summary>
		/// rbi is passed by ref: the player uses whatever the implementation leaves in it.
		/// </summary>
		void on_g2search_g2_receive_notify_get_rollback_info(int handle, int channel, ref G2ROLLBACK_INFO rbi);
		void on_g2search_g2_receive_notify_player_error(int handle, int channel, G2PLAYER.PLAYER_ERROR error);
		void on_g2search_g2_receive_event_log_load_end(int handle, int channel, G2EVENT[] list);
		void on_g2search_g2_receive_event_log_load_stop(int handle, int channel, G2EVENT[] list);
		void on_g2search_g2_receive_text_in_log_load_end(int handle, int channel, G2EVENT[] list);
		void on_g2search_g2_receive_text_in_log_load_stop(int handle, int channel, G2EVENT[] list);
		void on_g2search_g2_receive_anpr_record_load_end(int handle, int channel, G2EVENT[] list);
		void on_g2search_g2_receive_anpr_record_load_stop(int handle, int channel, G2EVENT[] list);
		void on_g2search_g2_receive_gps_data_record_load_end(int handle, int channel, G2EVENT[] list);
		void on_g2search_g2_receive_gps_data_record_load_stop(int handle, int channel, G2EVENT[] list);
		/// <summary>
		/// type is the G2PLAY_SCOPE_TYPE.TYPE of the request as a plain int.
		/// </summary>
		void on_g2search_g2_receive_scope_list(int handle, int channel, G2SCOPE[] scopes, int type);
		/// <summary>
		/// Spots compare by time and then tick, with invalid spots first, so the array can be
		/// sorted directly.
		/// </summary>
		void on_g2search_g2_receive_spot_list(int handle, int channel, G2SPOT[] spots);
		void on_g2search_g2_receive_no_recorded_data(int handle, int channel);
		void on_g2search_g2_receive_db_info(int handle, int channel, ref G2SEARCH_G2_REMOTE_DB di);
		void on_g2search_g2_receive_db_info_external(int handle, int channel, G2SEARCH_EXTERNAL_DISK[] dis);
		/// <summary>
		/// A result of 0 reads as DB_SELECT_RESULT.UNKNOWN.
		/// </summary>
		void on_g2search_g2_receive_db_selected(int handle, int channel, uint id, G2SEARCH_G2_REMOTE_DB.DB_SELECT_RESULT result);
		void on_g2search_g2_receive_virtual_channelmap(int handle, int channel);
		/// <summary>
		/// Returns nothing, unlike the legacy listener's require_prepare callbacks, two of which
		/// answer with a bool.
		/// </summary>
		void on_g2search_g2_require_prepare_rollback(int handle, int channel, bool prepare);
		void on_g2search_g2_probe_session_profile(int handle, int channel, ref G2PROBE_SESSION_PROFILE probe);
	}
}
