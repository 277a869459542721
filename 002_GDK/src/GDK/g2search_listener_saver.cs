/*
 * Declares the callbacks a saver session on the search side reports to its listener: connection
 * state, recorded dates, frames and play notifications, the clip copy steps and the mini bank
 * reads. Every callback takes the session handle and channel first, so one listener can serve
 * several sessions and channels and still tell their events apart. The clip copy callbacks report
 * one copy through scope, size measurement, size and data chunks. Job and section callbacks carry
 * a number and a total so progress can be shown.
 */
using System;

namespace GDK
{
	/// <summary>
	/// Saver callbacks of a legacy search session: clip copy (scope, measure, size, data) and the
	/// mini bank. Each clip copy data chunk carries its own offset; ask for the next one with
	/// request_clipcopy(channel, false) until completed is true.
	/// </summary>
	public interface g2search_listener_saver
	{
		void on_g2search_saver_connected(int handle, int channel);
		/// <summary>
		/// The reason says why the saver connection for this handle and channel ended.
		/// </summary>
		void on_g2search_saver_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason);
		void on_g2search_saver_receive_recorded_date(int handle, int channel, G2TIME[] dates);
		/// <summary>
		/// The frame is taken by ref, so assignments to the parameter reach the caller's variable.
		/// </summary>
		void on_g2search_saver_receive_frame_data(int handle, int channel, ref G2FRAME frame);
		void on_g2search_saver_receive_no_frame(int handle, int channel);
		void on_g2search_saver_receive_no_recorded_data(int handle, int channel);
		void on_g2search_saver_receive_notify_play_speed_changed(int handle, int channel, int speed);
		void on_g2search_saver_receive_notify_play_stop_spot(int handle, int channel, G2SEARCH_DRIVE.MODE mode);
		void on_g2search_saver_receive_notify_end_of_play(int handle, int channel);
		void on_g2search_saver_receive_notify_command_end(int handle, int channel, int command);
		void on_g2search_saver_receive_clipcopy_scope(int handle, int channel, G2SCOPE[] scopes);
		void on_g2search_saver_receive_clipcopy_measure_size(int handle, int channel);
		/// <summary>
		/// Reports the measured copy: status, total size in bytes, the covered time range and more
		/// detail in info.
		/// </summary>
		void on_g2search_saver_receive_clipcopy_size(int handle, int channel, G2CLIPCOPY_STATUS.TYPE status, ulong size, G2TIME begin, G2TIME end, ref G2CLIPCOPY_SIZE_INFO info);
		/// <summary>
		/// offset and size place this chunk within the copy; progress is the copy's own progress
		/// figure.
		/// </summary>
		void on_g2search_saver_receive_clipcopy_data(int handle, int channel, int offset, int size, IntPtr data, int progress, bool completed);
		void on_g2search_saver_receive_clipcopy_set_password(int handle, int channel);
		void on_g2search_saver_receive_clipcopy_enable_channels(int handle, int channel, uint cameras);
		void on_g2search_saver_receive_clipcopy_canceled(int handle, int channel);
		void on_g2search_saver_receive_clipcopy_job_started(int handle, int channel, G2CLIPCOPY_JOB.TYPE job, uint num, uint total);
		void on_g2search_saver_receive_clipcopy_job_finished(int handle, int channel, G2CLIPCOPY_JOB.TYPE job, uint num, uint total);
		void on_g2search_saver_receive_clipcopy_section_begin(int handle, int channel, uint num, uint total);
		void on_g2search_saver_receive_clipcopy_section_end(int handle, int channel, uint num, uint total);
		/// <summary>
		/// Reports the bank's image and audio index counts and byte sizes; the start time is split
		/// into a G2TIME and a millisecond part.
		/// </summary>
		void on_g2search_saver_receive_bank_space(int handle, int channel, int image_index_num, int audio_index_num, G2TIME start, int start_msec, ulong image_size, ulong audio_size);
		void on_g2search_saver_receive_bank_image(int handle, int channel, IntPtr data);
		void on_g2search_saver_receive_bank_audio(int handle, int channel, IntPtr data);
		/// <summary>
		/// The no_image and no_audio callbacks are the empty answers of a bank image or audio read.
		/// </summary>
		void on_g2search_saver_receive_bank_no_image(int handle, int channel);
		void on_g2search_saver_receive_bank_no_audio(int handle, int channel);
	}
}
