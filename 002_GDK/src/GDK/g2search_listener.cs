/*
 * Declares the callbacks of a legacy search session, each taking the session handle and channel
 * first. Recorded time arrives in three shapes: dates as a G2TIME array, hours as a jagged bool
 * array with a segment count, and minutes as a list of byte arrays. Speed and command values come
 * as raw ints rather than the G2PLAYER enums the newer listener uses, and two of the three
 * require_prepare callbacks return a bool to their caller.
 */
using System.Collections.Generic;

namespace GDK
{
	/// <summary>
	/// Callbacks of a legacy search session (g2search). Clip copy and mini bank replies come
	/// through g2search_listener_saver.
	/// </summary>
	public interface g2search_listener
	{
		void on_g2search_connected(int handle, int channel);
		void on_g2search_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);
		void on_g2search_receive_recorded_date(int handle, int channel, G2TIME[] dates);
		void on_g2search_receive_recorded_time_hour(int handle, int channel, bool[][] hour, uint segcount);
		void on_g2search_receive_recorded_time_minute(int handle, int channel, List<byte[]> minute);
		void on_g2search_receive_recorded_rechour_minute(int handle, int channel, G2RECORD_TIME_INFO[] rti);
		/// <summary>
		/// frame._data lives only for this call, as G2FRAME states, so copy the payload here.
		/// </summary>
		void on_g2search_receive_frame_data(int handle, int channel, ref G2FRAME frame);
		void on_g2search_receive_no_frame(int handle, int channel);
		void on_g2search_receive_no_recorded_data(int handle, int channel);
		void on_g2search_receive_no_recorded_data_from_search_target(int handle, int channel, G2SEARCH_TARGET.TYPE target);
		void on_g2search_receive_find_idr_event_time(int handle, int channel, G2TIME time);
		void on_g2search_receive_notify_play_speed_changed(int handle, int channel, int speed);
		void on_g2search_receive_notify_play_stop_post(int handle, int channel, G2SEARCH_DRIVE.MODE mode);
		void on_g2search_receive_notify_end_of_play(int handle, int channel);
		void on_g2search_receive_notify_segment_changed(int handle, int channel, int segment);
		void on_g2search_receive_notify_search_mode_changed(int handle, int channel, G2SEARCH_MODE.TYPE mode);
		void on_g2search_receive_notify_command_end(int handle, int channel, int command);
		void on_g2search_receive_query_result_event(int handle, int channel, G2SEARCH_LOG_INFO[] info);
		void on_g2search_receive_query_result_text_in(int handle, int channel, G2TEXT_IN[] data);
		void on_g2search_receive_recorded_date_scope(int handle, int channel, G2SCOPE[] scopes);
		/// <summary>
		/// Spots come by value in a managed array and sort by time, then tick.
		/// </summary>
		void on_g2search_receive_segment_spot(int handle, int channel, G2SPOT[] spots);
		void on_g2search_receive_error(int handle, int channel);
		void on_g2search_receive_text_in(int handle, int channel, ref G2TEXT_IN_ELEMENT data);
		void on_g2search_receive_external_tango_info(int handle, int channel, G2SEARCH_EXTERNAL_DISK[] info);
		void on_g2search_receive_gps_data_start(int handle, int channel);
		/// <summary>
		/// One GPS record by ref here; gps_data_list delivers several at once as an array.
		/// </summary>
		void on_g2search_receive_gps_data(int handle, int channel, ref G2TEXT_IN data);
		void on_g2search_receive_gps_data_list(int handle, int channel, G2TEXT_IN[] data);
		void on_g2search_receive_gps_data_end(int handle, int channel);
		void on_g2search_receive_gps_data_end_count(int handle, int channel, int total);
		void on_g2search_receive_gps_data_export_cancel_result(int handle, int channel, int result);
		void on_g2search_receive_gps_data_measure_result(int handle, int channel, int count, sbyte done);
		/// <summary>
		/// spot is by value and there is no result, so nothing flows back from this one.
		/// </summary>
		void on_g2search_require_prepare_playback(int handle, int channel, int command, G2SPOT spot);
		/// <summary>
		/// The bool returned here goes back to the caller, as it does for require_prepare_reload.
		/// </summary>
		bool on_g2search_require_prepare_load_event_image(int handle, int channel, int selected, bool last);
		bool on_g2search_require_prepare_reload(int handle, int channel);
		void on_g2search_probe_session_profile(int handle, int channel, ref G2PROBE_SESSION_PROFILE probe);
	}
}
