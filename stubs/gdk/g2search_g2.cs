// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to: the search session of g2search_g2. The recorder is the folder in G2_RECORDER_DIR
// (see recorder.cs). Every callback is posted to the stand-in's dispatcher thread, never raised
// inside the call that asked for it.
//
// Callback order, per listener:
//   connect_ras           -> on_g2search_g2_connected, or on_g2search_g2_disconnected(reason),
//                            50 ms after the call returned
//   request_spot_list     -> on_g2search_g2_receive_spot_list (first frame at or after the time,
//                            per camera; empty when none)
//   request_scope_list 2  -> on_g2search_g2_receive_scope_list(scopes, 2)
//   request_move_to_spot  -> on_..._notify_command_begin(MOVE_TO_SPOT), on_..._notify_command_end(MOVE_TO_SPOT)
//                            (on_..._notify_frame_not_found when nothing is recorded there)
//   request_play          -> on_..._notify_play_speed_changed(speed), then on_..._receive_frame_data
//                            per frame from the key frame at or before the spot, then
//                            on_..._notify_out_of_scope(END_OF_SCOPE) at the end of the recording
//                            or of the player scope; request_stop ends the frames
//   disconnect            -> on_g2search_g2_disconnected(NORMAL) (and the saver's, if invoked)
// Saver:
//   set_invoke_saver      -> on_..._saver_connected
//   request_scope_list 1  -> on_..._saver_receive_scope_list(scopes, 1), or
//                            on_..._saver_receive_no_recorded_data when nothing is recorded
//                            (recorder_search.clip_scope)
//   request_clipcopy_measure_size measures at once (recorder_search.clip_measure)
//   request_clipcopy_size -> on_..._saver_receive_clipcopy_size(the measured status, size info,
//                            100) while a measured clip waits to be copied; nothing afterwards
//   request_clipcopy_data -> section_begin(0,1), job_started/finished(FORMAT_STORAGE,0,1),
//                            clipcopy_data chunks, section_end(0,1), job_started/finished(FINALIZE,0,1)
using System;
using System.Collections.Generic;

namespace GDK
{
	public partial class g2search_g2 : recorder_search<g2search_g2_listener, g2search_g2_listener_saver>
	{
		sealed class cursor
		{
			public List<recorder_recording> recordings;
			public int recording;
			public int frame;
		}

		sealed class session : recorder_session<g2search_g2_listener_saver>
		{
			public int port;
			public List<int> cameras = new List<int>();
			public bool has_scope;
			public DateTime scope_end;
			public List<cursor> cursors = new List<cursor>();
			public int play_generation;
			public bool playing;
			public bool clip_copying;
		}

		internal override void on_connected(g2search_g2_listener listener, int channel)
		{
			listener.on_g2search_g2_connected(_handle, channel);
		}

		internal override void on_disconnected(g2search_g2_listener listener, int channel, G2DISCONNECT_REASON.TYPE reason)
		{
			listener.on_g2search_g2_disconnected(_handle, channel, reason);
		}

		internal override void on_saver_connected(g2search_g2_listener_saver saver, int channel)
		{
			saver.on_g2search_g2_saver_connected(_handle, channel);
		}

		internal override void on_saver_disconnected(g2search_g2_listener_saver saver, int channel)
		{
			saver.on_g2search_g2_saver_disconnected(_handle, channel, G2DISCONNECT_REASON.TYPE.NORMAL);
		}

		// Returns the channel at once; the outcome follows as connected or disconnected.
		public int connect_ras(ref G2NETWORK_INFO info, bool port_unity, out G2CONNECT_RES res)
		{
			res = new G2CONNECT_RES();
			session s = new session();
			s.port = info._ports == null ? 0 : info._ports[(int)G2NETWORK_INFO.PORT_TYPE.SEARCH_PORT];
			return connect(s, info);
		}

		session connected(int channel)
		{
			return (session)session_of(channel);
		}

		static List<recorder_recording> recordings_of(int camera)
		{
			return recorder.recordings().FindAll(r => r.camera == camera);
		}

		public bool set_camera_list_interest(int channel, g2channel_set channels)
		{
			return connected(channel) != null;
		}

		public bool set_camera_list(int channel, g2channel_set channels, G2ROLLBACK_INFO rbi, bool reserved, out bool config_changed)
		{
			config_changed = false;
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			s.cameras = recorder.cameras_of(channels.to_uint32());
			return true;
		}

		public bool request_spot_list(int channel, G2TIME time, g2channel_set channels, bool reserved)
		{
			if (connected(channel) == null)
			{
				return false;
			}
			DateTime t = (DateTime)time;
			List<G2SPOT> spots = new List<G2SPOT>();
			foreach (int camera in recorder.cameras_of(channels.to_uint32()))
			{
				foreach (recorder_recording r in recordings_of(camera))
				{
					if (r.end <= t)
					{
						continue;
					}
					int i = r.start >= t ? 0 : r.index_of(t);
					if (r.time_of(i) < t)
					{
						i++;
					}
					if (i < r.frames.Count)
					{
						spots.Add(recorder.spot_of(r.time_of(i)));
						break;
					}
				}
			}
			G2SPOT[] list = spots.ToArray();
			post(channel, l => l.on_g2search_g2_receive_spot_list(_handle, channel, list));
			return true;
		}

		// type 1: clip copy, answered through the saver; type 2: goto, answered to the listener
		public bool request_scope_list(int channel, G2TIME begin, G2TIME end, g2channel_set channels, int type)
		{
			session s = connected(channel);
			if (s == null || (type == 1 && s.saver == null))
			{
				return false;
			}
			List<int> cameras = recorder.cameras_of(channels.to_uint32());
			G2SCOPE[] list = type == 1 ? clip_scope(s, cameras, (DateTime)begin, (DateTime)end) : recorder.scopes(cameras, (DateTime)begin, (DateTime)end);
			if (type == 1)
			{
				if (list.Length == 0)
				{
					post_saver(channel, v => v.on_g2search_g2_saver_receive_no_recorded_data(_handle, channel));
				}
				else
				{
					post_saver(channel, v => v.on_g2search_g2_saver_receive_scope_list(_handle, channel, list, type));
				}
			}
			else
			{
				post(channel, l => l.on_g2search_g2_receive_scope_list(_handle, channel, list, type));
			}
			return true;
		}

		// Playback is put at the key frame at or before the spot, in every camera of the list.
		public bool request_move_to_spot(int channel, G2SPOT spot, G2PLAYER.PRECISION precision, bool reserved)
		{
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			DateTime t = recorder.time_of(spot);
			List<cursor> cursors = new List<cursor>();
			foreach (int camera in s.cameras)
			{
				List<recorder_recording> list = recordings_of(camera);
				for (int k = 0; k < list.Count; k++)
				{
					if (list[k].end <= t)
					{
						continue;
					}
					cursor c = new cursor();
					c.recordings = list;
					c.recording = k;
					c.frame = list[k].key_at_or_before(t);
					cursors.Add(c);
					break;
				}
			}
			lock (_lock)
			{
				s.playing = false;
				s.play_generation++;
				s.cursors = cursors;
			}
			if (cursors.Count == 0)
			{
				post(channel, l => l.on_g2search_g2_receive_notify_frame_not_found(_handle, channel, spot, precision));
				return true;
			}
			post(channel, l => l.on_g2search_g2_receive_notify_command_begin(_handle, channel, G2PLAYER.COMMAND_AND_SPEED.MOVE_TO_SPOT));
			post(channel, l => l.on_g2search_g2_receive_notify_command_end(_handle, channel, G2PLAYER.COMMAND_AND_SPEED.MOVE_TO_SPOT));
			return true;
		}

		public bool set_play_control_command(int channel, G2PLAYER.COMMAND_AND_SPEED command)
		{
			return connected(channel) != null;
		}

		public bool set_player_scope(int channel, G2SCOPE scope)
		{
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			s.has_scope = true;
			s.scope_end = recorder.time_of(scope._end);
			return true;
		}

		public bool request_play(int channel, G2PLAYBACK_COMMAND command)
		{
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			int generation;
			lock (_lock)
			{
				s.playing = true;
				generation = ++s.play_generation;
			}
			G2PLAYER.COMMAND_AND_SPEED speed = command.speed;
			post(channel, l => l.on_g2search_g2_receive_notify_play_speed_changed(_handle, channel, speed));
			recorder.post(() => play_step(channel, s, generation));
			return true;
		}

		public bool request_stop(int channel)
		{
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			lock (_lock)
			{
				s.playing = false;
				s.play_generation++;
			}
			return true;
		}

		// Hands over one frame (the earliest among the cameras), then posts the next step.
		void play_step(int channel, session s, int generation)
		{
			g2search_g2_listener l = _listener;
			cursor next = null;
			lock (_lock)
			{
				if (l == null || !s.playing || s.play_generation != generation || connected(channel) == null)
				{
					return;
				}
				foreach (cursor c in s.cursors)
				{
					if (c.recording < c.recordings.Count
						&& (next == null || c.recordings[c.recording].time_of(c.frame) < next.recordings[next.recording].time_of(next.frame)))
					{
						next = c;
					}
				}
				if (next != null && s.has_scope && next.recordings[next.recording].time_of(next.frame) >= s.scope_end)
				{
					next = null;
				}
				if (next == null)
				{
					s.playing = false;
				}
			}
			if (next == null)
			{
				l.on_g2search_g2_receive_notify_out_of_scope(_handle, channel, G2PLAYER.OUT_OF_SCOPE.END_OF_SCOPE);
				return;
			}
			recorder_recording r = next.recordings[next.recording];
			int index = next.frame;
			next.frame++;
			if (next.frame >= r.frames.Count)
			{
				next.recording++;
				next.frame = 0;
			}
			recorder.deliver(r, index, (ref G2FRAME f) => l.on_g2search_g2_receive_frame_data(_handle, channel, ref f));
			recorder.post(() => play_step(channel, s, generation));
		}

		public bool get_remote_search_caps(int channel, out G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH caps)
		{
			G2_PRODUCT_INFO info;
			bool ok = get_product_info(channel, out info);
			caps = info.remote_search;
			return ok;
		}

		public bool get_remote_clipcopy_caps(int channel, out G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY caps)
		{
			G2_PRODUCT_INFO info;
			bool ok = get_product_info(channel, out info);
			caps = info.remote_clip_copy;
			return ok;
		}

		public bool get_server_network_info(int channel, out G2SERVER_NETWORK_INFO info)
		{
			info = new G2SERVER_NETWORK_INFO();
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			// port unity: every service on the port that was connected to
			info._ports = new ushort[(int)G2SERVER_NETWORK_INFO.PORT_TYPE.MAX_PORT_INDEX];
			for (int i = 0; i < info._ports.Length; i++)
			{
				info._ports[i] = (ushort)s.port;
			}
			return true;
		}

		// the cameras that have recordings
		public bool request_clipcopy_enable_channelset(int channel, out g2channel_set channels)
		{
			channels = new g2channel_set(recorder.recordings().ConvertAll(r => r.camera).ToArray());
			return connected(channel) != null;
		}

		// Measures at once in the cameras of the list; the clip is copied by request_clipcopy_data.
		public bool request_clipcopy_measure_size(int channel, g2channel_set channels, ref G2SCOPE scope, ulong free_space, int[] cameras, bool include_player, ulong slice_size, bool reserved1, bool reserved2, string player_path, uint player_size)
		{
			session s = connected(channel);
			if (s == null || s.saver == null || cameras == null || !clip_measure(s, new List<int>(cameras), scope, free_space))
			{
				return false;
			}
			lock (_lock)
			{
				s.clip_copying = false;
			}
			return true;
		}

		public bool request_clipcopy_size(int channel)
		{
			session s = connected(channel);
			if (s == null || s.clip == null || s.clip_copying)
			{
				return false;
			}
			G2CLIPCOPY_SIZE_INFO info = recorder.size_info(s.clip);
			G2CLIPCOPY_STATUS.TYPE status = s.clip_status;
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_size(_handle, channel, status, ref info, 100));
			return true;
		}

		public bool request_clipcopy_info(int channel, g2channel_set channels)
		{
			return connected(channel) != null;
		}

		public bool get_clipcopy_size_info(int channel, out G2CLIPCOPY_SIZE_INFO info)
		{
			info = new G2CLIPCOPY_SIZE_INFO();
			session s = connected(channel);
			if (s == null || s.clip == null)
			{
				return false;
			}
			info = recorder.size_info(s.clip);
			return true;
		}

		// Copies the measured clip in 64 KiB chunks, each posted on its own.
		public bool request_clipcopy_data(int channel)
		{
			session s = connected(channel);
			byte[] clip;
			lock (_lock)
			{
				if (s == null || s.clip == null || s.clip_copying)
				{
					return false;
				}
				s.clip_copying = true;
				clip = s.clip;
			}
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_section_begin(_handle, channel, 0, 1));
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_started(_handle, channel, G2CLIPCOPY_JOB.TYPE.FORMAT_STORAGE, 0, 1));
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_finished(_handle, channel, G2CLIPCOPY_JOB.TYPE.FORMAT_STORAGE, 0, 1));
			for (int offset = 0; offset < clip.Length; offset += recorder.chunk_size)
			{
				int at = offset;
				post_saver(channel, v => recorder.chunk(clip, at, (data, size, progress) =>
					v.on_g2search_g2_saver_receive_clipcopy_data(_handle, channel, (ulong)at, (uint)size, data, (uint)progress)));
			}
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_section_end(_handle, channel, 0, 1));
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_started(_handle, channel, G2CLIPCOPY_JOB.TYPE.FINALIZE, 0, 1));
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_finished(_handle, channel, G2CLIPCOPY_JOB.TYPE.FINALIZE, 0, 1));
			return true;
		}
	}
}
