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
//   request_clipcopy_measure_size measures at once (the clip is written by clip_container_writer)
//   request_clipcopy_size -> on_..._saver_receive_clipcopy_size(FULL_COPIABLE, size info, 100)
//                            while a measured clip waits to be copied; nothing afterwards
//   request_clipcopy_data -> section_begin(0,1), job_started/finished(FORMAT_STORAGE,0,1),
//                            clipcopy_data chunks, section_end(0,1), job_started/finished(FINALIZE,0,1)
using System;
using System.Collections.Generic;

namespace GDK
{
	public partial class g2search_g2
	{
		static int _next_handle;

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
			public byte[] clip;
			public bool clip_copying;
			public G2CLIPCOPY_SIZE_INFO clip_size_info;
		}

		readonly int _handle = System.Threading.Interlocked.Increment(ref _next_handle);
		readonly object _lock = new object();
		readonly recorder_channels<g2search_g2_listener, g2search_g2_listener_saver, session> _channels = new recorder_channels<g2search_g2_listener, g2search_g2_listener_saver, session>();

		public void set_listener(g2search_g2_listener listener)
		{
			_channels.listener = listener;
		}

		public bool startup(int reserved)
		{
			return true;
		}

		public void cleanup()
		{
			_channels.clear();
		}

		// Returns the channel at once; the outcome follows as connected or disconnected.
		public int connect_ras(ref G2NETWORK_INFO info, bool port_unity, out G2CONNECT_RES res)
		{
			res = new G2CONNECT_RES();
			session s = new session();
			s.port = info._ports == null ? 0 : info._ports[(int)G2NETWORK_INFO.PORT_TYPE.SEARCH_PORT];
			return _channels.connect(s, info, (l, channel) => l.on_g2search_g2_connected(_handle, channel),
				(l, channel, reason) => l.on_g2search_g2_disconnected(_handle, channel, reason));
		}

		public bool is_disconnectable(int channel)
		{
			return _channels.is_open(channel);
		}

		public bool disconnect(int channel)
		{
			return _channels.disconnect(channel, v => v.on_g2search_g2_saver_disconnected(_handle, channel, G2DISCONNECT_REASON.TYPE.NORMAL),
				l => l.on_g2search_g2_disconnected(_handle, channel, G2DISCONNECT_REASON.TYPE.NORMAL));
		}

		session connected(int channel)
		{
			return _channels.connected(channel);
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
			_channels.post(channel, l => l.on_g2search_g2_receive_spot_list(_handle, channel, list));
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
			DateTime from = (DateTime)begin;
			DateTime to = (DateTime)end;
			List<G2SCOPE> scopes = new List<G2SCOPE>();
			foreach (int camera in recorder.cameras_of(channels.to_uint32()))
			{
				foreach (recorder_recording r in recordings_of(camera))
				{
					if (r.end <= from || r.start >= to)
					{
						continue;
					}
					G2SCOPE scope = new G2SCOPE();
					scope._begin = recorder.spot_of(r.time_of(r.start >= from ? 0 : r.index_of(from)));
					scope._end = recorder.spot_of(r.end < to ? r.end : to);
					scopes.Add(scope);
				}
			}
			G2SCOPE[] list = scopes.ToArray();
			if (type == 1)
			{
				if (list.Length == 0)
				{
					_channels.post_saver(channel, v => v.on_g2search_g2_saver_receive_no_recorded_data(_handle, channel));
				}
				else
				{
					_channels.post_saver(channel, v => v.on_g2search_g2_saver_receive_scope_list(_handle, channel, list, type));
				}
			}
			else
			{
				_channels.post(channel, l => l.on_g2search_g2_receive_scope_list(_handle, channel, list, type));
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
					c.frame = list[k].start >= t ? 0 : list[k].index_of(t);
					while (c.frame > 0 && !list[k].is_key(c.frame))
					{
						c.frame--;
					}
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
				_channels.post(channel, l => l.on_g2search_g2_receive_notify_frame_not_found(_handle, channel, spot, precision));
				return true;
			}
			_channels.post(channel, l => l.on_g2search_g2_receive_notify_command_begin(_handle, channel, G2PLAYER.COMMAND_AND_SPEED.MOVE_TO_SPOT));
			_channels.post(channel, l => l.on_g2search_g2_receive_notify_command_end(_handle, channel, G2PLAYER.COMMAND_AND_SPEED.MOVE_TO_SPOT));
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
			_channels.post(channel, l => l.on_g2search_g2_receive_notify_play_speed_changed(_handle, channel, speed));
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
			g2search_g2_listener l = _channels.listener;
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
recorder.			deliver(r, index, (ref G2FRAME f) => l.on_g2search_g2_receive_frame_data(_handle, channel, ref f));
			recorder.post(() => play_step(channel, s, generation));
		}

		public bool set_invoke_saver(int channel, g2search_g2_listener_saver saver)
		{
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			s.saver = saver;
			_channels.post_saver(channel, v => v.on_g2search_g2_saver_connected(_handle, channel));
			return true;
		}

		public bool set_revoke_saver(int channel)
		{
			return _channels.revoke_saver(channel);
		}

		public bool get_product_info(int channel, out G2_PRODUCT_INFO info)
		{
			info = new G2_PRODUCT_INFO();
			if (connected(channel) == null)
			{
				return false;
			}
			info.name._string = clip_container_writer.product_name;
			info.version_hw._string = clip_container_writer.hardware_version;
			info.version_sw._string = clip_container_writer.firmware_version;
			info.version_build._string = clip_container_writer.build_version;
			info.type = (int)G2_PRODUCT_INFO.TYPE.NVR;
			info.is_NVR = true;
			info.is_search_version_G2 = true;
			info.is_port_unity = true;
			get_remote_search_caps(channel, out info.remote_search);
			get_remote_clipcopy_caps(channel, out info.remote_clip_copy);
			return true;
		}

		static int camera_count()
		{
			int count = 0;
			foreach (recorder_recording r in recorder.recordings())
			{
				count = Math.Max(count, r.camera + 1);
			}
			return count;
		}

		public bool get_remote_search_caps(int channel, out G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH caps)
		{
			caps = new G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH();
			if (connected(channel) == null)
			{
				return false;
			}
			caps.version = (int)G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.VERSION.G2;
			caps.tick_type = (int)G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.TICK_TYPE.MILLISECOND;
			caps.stream_count = camera_count();
			caps.base_channel = 0;
			return true;
		}

		public bool get_remote_clipcopy_caps(int channel, out G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY caps)
		{
			caps = new G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY();
			if (connected(channel) == null)
			{
				return false;
			}
			caps.version = (int)G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY.VERSION.G2;
			caps.available_channels = camera_count();
			caps.player_exclude = true;
			caps.player_exist = false;
			caps.partial_clip = true;
			return true;
		}

		public bool get_authority(int channel, out G2RAS_AUTHORITY authority)
		{
			return _channels.get_authority(channel, out authority);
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

		// Measures at once: the clip of the scope (from the key frame at or before its begin to its
		// end) of the first camera of the list is written now, and copied by request_clipcopy_data.
		public bool request_clipcopy_measure_size(int channel, g2channel_set channels, ref G2SCOPE scope, ulong free_space, int[] cameras, bool include_player, ulong slice_size, bool reserved1, bool reserved2, string player_path, uint player_size)
		{
			session s = connected(channel);
			if (s == null || s.saver == null || cameras == null || cameras.Length == 0)
			{
				return false;
			}
			DateTime from = recorder.time_of(scope._begin);
			DateTime to = recorder.time_of(scope._end);
			recorder_recording r = recordings_of(cameras[0]).Find(x => x.start <= from && from < x.end);
			if (r == null)
			{
				return false;
			}
			int first, last;
			byte[] clip = r.clip(from, to, out first, out last);
			if ((ulong)clip.Length > free_space)
			{
				return false;
			}
			G2CLIPCOPY_SIZE_INFO info = recorder.size_info(clip);
			lock (_lock)
			{
				s.clip = clip;
				s.clip_copying = false;
				s.clip_size_info = info;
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
			G2CLIPCOPY_SIZE_INFO info = s.clip_size_info;
			_channels.post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_size(_handle, channel, G2CLIPCOPY_STATUS.TYPE.FULL_COPIABLE, ref info, 100));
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
			info = s.clip_size_info;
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
			_channels.post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_section_begin(_handle, channel, 0, 1));
			_channels.post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_started(_handle, channel, G2CLIPCOPY_JOB.TYPE.FORMAT_STORAGE, 0, 1));
			_channels.post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_finished(_handle, channel, G2CLIPCOPY_JOB.TYPE.FORMAT_STORAGE, 0, 1));
			for (int offset = 0; offset < clip.Length; offset += recorder.chunk_size)
			{
				int at = offset;
				_channels.post_saver(channel, v => recorder.chunk(clip, at, (data, size, progress) =>
					v.on_g2search_g2_saver_receive_clipcopy_data(_handle, channel, (ulong)at, (uint)size, data, (uint)progress)));
			}
			_channels.post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_section_end(_handle, channel, 0, 1));
			_channels.post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_started(_handle, channel, G2CLIPCOPY_JOB.TYPE.FINALIZE, 0, 1));
			_channels.post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_finished(_handle, channel, G2CLIPCOPY_JOB.TYPE.FINALIZE, 0, 1));
			return true;
		}
	}
}
