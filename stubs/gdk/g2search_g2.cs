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
using System.Runtime.InteropServices;

namespace GDK
{
	public partial class g2search_g2
	{
		static int _next_handle;
		static int _next_channel;

		sealed class cursor
		{
			public List<recorder_recording> recordings;
			public int recording;
			public int frame;
		}

		sealed class session
		{
			public bool connected;
			public int port;
			public g2search_g2_listener_saver saver;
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
		readonly Dictionary<int, session> _sessions = new Dictionary<int, session>();
		g2search_g2_listener _listener;

		public void set_listener(g2search_g2_listener listener)
		{
			_listener = listener;
		}

		public bool startup(int reserved)
		{
			return true;
		}

		public void cleanup()
		{
			lock (_lock)
			{
				foreach (session s in _sessions.Values)
				{
					s.playing = false;
				}
				_sessions.Clear();
				_listener = null;
			}
		}

		// Returns the channel at once; the outcome follows as connected or disconnected.
		public int connect_ras(ref G2NETWORK_INFO info, bool port_unity, out G2CONNECT_RES res)
		{
			res = new G2CONNECT_RES();
			int channel = System.Threading.Interlocked.Increment(ref _next_channel);
			session s = new session();
			s.port = info._ports == null ? 0 : info._ports[(int)G2NETWORK_INFO.PORT_TYPE.SEARCH_PORT];
			lock (_lock)
			{
				_sessions[channel] = s;
			}
			G2DISCONNECT_REASON.TYPE? refused = recorder.check_connect(info._address, info._user_id, info._password);
			recorder.post(() =>
			{
				g2search_g2_listener l;
				lock (_lock)
				{
					l = _listener;
					if (refused == null)
					{
						s.connected = _sessions.ContainsKey(channel);
					}
					else
					{
						_sessions.Remove(channel);
					}
				}
				if (l == null || (refused == null && !s.connected))
				{
					return;
				}
				if (refused == null)
				{
					l.on_g2search_g2_connected(_handle, channel);
				}
				else
				{
					l.on_g2search_g2_disconnected(_handle, channel, refused.Value);
				}
			}, 50);
			return channel;
		}

		public bool is_disconnectable(int channel)
		{
			lock (_lock)
			{
				return _sessions.ContainsKey(channel);
			}
		}

		public bool disconnect(int channel)
		{
			session s;
			lock (_lock)
			{
				if (!_sessions.TryGetValue(channel, out s))
				{
					return false;
				}
				_sessions.Remove(channel);
				s.playing = false;
			}
			g2search_g2_listener l = _listener;
			g2search_g2_listener_saver saver = s.saver;
			recorder.post(() =>
			{
				if (saver != null)
				{
					saver.on_g2search_g2_saver_disconnected(_handle, channel, G2DISCONNECT_REASON.TYPE.NORMAL);
				}
				if (l != null && _listener != null)
				{
					l.on_g2search_g2_disconnected(_handle, channel, G2DISCONNECT_REASON.TYPE.NORMAL);
				}
			});
			return true;
		}

		session connected(int channel)
		{
			lock (_lock)
			{
				session s;
				return _sessions.TryGetValue(channel, out s) && s.connected ? s : null;
			}
		}

		// posts a call to the listener unless the session has gone meanwhile
		void post(int channel, Action<g2search_g2_listener> call)
		{
			recorder.post(() =>
			{
				g2search_g2_listener l = _listener;
				if (l != null && connected(channel) != null)
				{
					call(l);
				}
			});
		}

		void post_saver(int channel, Action<g2search_g2_listener_saver> call)
		{
			recorder.post(() =>
			{
				session s = connected(channel);
				if (s != null && s.saver != null)
				{
					call(s.saver);
				}
			});
		}

		static List<int> cameras_of(g2channel_set channels)
		{
			List<int> cameras = new List<int>();
			uint bits = channels.to_uint32();
			for (int i = 0; i < 32; i++)
			{
				if ((bits & (1u << i)) != 0)
				{
					cameras.Add(i);
				}
			}
			return cameras;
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
			s.cameras = cameras_of(channels);
			return true;
		}

		static G2SPOT spot_of(DateTime t)
		{
			G2SPOT spot = new G2SPOT();
			spot._time = (G2TIME)t;
			spot._tick = (uint)t.Millisecond;
			return spot;
		}

		static G2SPOT spot_of(recorder_recording r, int index)
		{
			return spot_of(r.time_of(index));
		}

		static DateTime time_of(G2SPOT spot)
		{
			return ((DateTime)spot._time).AddMilliseconds(spot._tick);
		}

		public bool request_spot_list(int channel, G2TIME time, g2channel_set channels, bool reserved)
		{
			if (connected(channel) == null)
			{
				return false;
			}
			DateTime t = (DateTime)time;
			List<G2SPOT> spots = new List<G2SPOT>();
			foreach (int camera in cameras_of(channels))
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
						spots.Add(spot_of(r, i));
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
			DateTime from = (DateTime)begin;
			DateTime to = (DateTime)end;
			List<G2SCOPE> scopes = new List<G2SCOPE>();
			foreach (int camera in cameras_of(channels))
			{
				foreach (recorder_recording r in recordings_of(camera))
				{
					if (r.end <= from || r.start >= to)
					{
						continue;
					}
					G2SCOPE scope = new G2SCOPE();
					scope._begin = spot_of(r, r.start >= from ? 0 : r.index_of(from));
					scope._end = spot_of(r.end < to ? r.end : to);
					scopes.Add(scope);
				}
			}
			G2SCOPE[] list = scopes.ToArray();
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
			DateTime t = time_of(spot);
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
			s.scope_end = time_of(scope._end);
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
			deliver(r, index, (ref G2FRAME f) => l.on_g2search_g2_receive_frame_data(_handle, channel, ref f));
			recorder.post(() => play_step(channel, s, generation));
		}

		internal delegate void frame_callback(ref G2FRAME frame);

		// G2FRAME of frame index of the recording, its payload in native memory for the call
		internal static void deliver(recorder_recording r, int index, frame_callback call)
		{
			byte[] payload = r.frames[index];
			IntPtr data = Marshal.AllocHGlobal(payload.Length);
			try
			{
				Marshal.Copy(payload, 0, data, payload.Length);
				G2FRAME frame = new G2FRAME();
				frame._channel = r.camera;
				frame._type = (int)(r.is_key(index) ? G2FRAME.TYPE.I_FRAME : G2FRAME.TYPE.P_FRAME);
				frame._decoder = (int)(r.hevc ? G2DECODER_CODEC.TYPE.HEVC : G2DECODER_CODEC.TYPE.H264);
				frame._local_time = (G2TIME)r.time_of(index);
				frame._spot = spot_of(r, index);
				frame._width = (ushort)r.width;
				frame._height = (ushort)r.height;
				frame._data = data;
				frame._index._data_size = (uint)payload.Length;
				call(ref frame);
			}
			finally
			{
				Marshal.FreeHGlobal(data);
			}
		}

		public bool set_invoke_saver(int channel, g2search_g2_listener_saver saver)
		{
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			s.saver = saver;
			post_saver(channel, v => v.on_g2search_g2_saver_connected(_handle, channel));
			return true;
		}

		public bool set_revoke_saver(int channel)
		{
			lock (_lock)
			{
				session s;
				if (!_sessions.TryGetValue(channel, out s))
				{
					return false;
				}
				s.saver = null;
				return true;
			}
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
			authority = new G2RAS_AUTHORITY();
			if (connected(channel) == null)
			{
				return false;
			}
			authority.set_authority(G2RAS_AUTHORITY.TYPE.AUTHORITY_SEARCH);
			authority.set_authority(G2RAS_AUTHORITY.TYPE.AUTHORITY_CLIP_COPY);
			return true;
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
			for (int i = 0; i < (int)G2SERVER_NETWORK_INFO.PORT_TYPE.MAX_PORT_INDEX; i++)
			{
				info.set_port((G2SERVER_NETWORK_INFO.PORT_TYPE)i, s.port);
			}
			return true;
		}

		// the cameras that have recordings
		public bool request_clipcopy_enable_channelset(int channel, out g2channel_set channels)
		{
			channels = new g2channel_set();
			if (connected(channel) == null)
			{
				return false;
			}
			foreach (recorder_recording r in recorder.recordings())
			{
				channels.set(r.camera);
			}
			return true;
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
			DateTime from = time_of(scope._begin);
			DateTime to = time_of(scope._end);
			recorder_recording r = recordings_of(cameras[0]).Find(x => x.start <= from && from < x.end);
			if (r == null)
			{
				return false;
			}
			int first = r.index_of(from);
			while (first > 0 && !r.is_key(first))
			{
				first--;
			}
			List<byte[]> units = new List<byte[]>();
			for (int i = first; i < r.frames.Count && r.time_of(i) < to; i++)
			{
				units.Add(r.frames[i]);
			}
			byte[] clip = clip_container_writer.write(units, r.hevc, r.fps, r.time_of(first), r.camera);
			if ((ulong)clip.Length > free_space)
			{
				return false;
			}
			G2CLIPCOPY_SIZE_INFO info = new G2CLIPCOPY_SIZE_INFO();
			info.set(new ulong[] { (ulong)clip.Length });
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
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_size(_handle, channel, G2CLIPCOPY_STATUS.TYPE.FULL_COPIABLE, ref info, 100));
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
			const int chunk = 64 * 1024;
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_section_begin(_handle, channel, 0, 1));
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_started(_handle, channel, G2CLIPCOPY_JOB.TYPE.FORMAT_STORAGE, 0, 1));
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_finished(_handle, channel, G2CLIPCOPY_JOB.TYPE.FORMAT_STORAGE, 0, 1));
			for (int offset = 0; offset < clip.Length; offset += chunk)
			{
				int at = offset;
				int size = Math.Min(chunk, clip.Length - at);
				uint progress = (uint)((long)(at + size) * 100 / clip.Length);
				post_saver(channel, v =>
				{
					IntPtr data = Marshal.AllocHGlobal(size);
					try
					{
						Marshal.Copy(clip, at, data, size);
						v.on_g2search_g2_saver_receive_clipcopy_data(_handle, channel, (ulong)at, (uint)size, data, progress);
					}
					finally
					{
						Marshal.FreeHGlobal(data);
					}
				});
			}
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_section_end(_handle, channel, 0, 1));
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_started(_handle, channel, G2CLIPCOPY_JOB.TYPE.FINALIZE, 0, 1));
			post_saver(channel, v => v.on_g2search_g2_saver_receive_clipcopy_job_finished(_handle, channel, G2CLIPCOPY_JOB.TYPE.FINALIZE, 0, 1));
			return true;
		}
	}
}
