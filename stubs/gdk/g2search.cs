// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to: the older search session g2search, with its mini bank and its playerless clip
// copy. The recorder is the folder in G2_RECORDER_DIR (see recorder.cs). Every callback is posted
// to the stand-in's dispatcher thread, never raised inside the call that asked for it.
//
// Callback order:
//   connect_ras                   -> on_g2search_connected, or on_g2search_disconnected(reason),
//                                    a moment after the call has returned the channel
//   disconnect                    -> on_g2search_disconnected(NORMAL) (and the saver's, if invoked)
// Saver (set_invoke_saver):
//   request_mini_bank_space       -> on_g2search_saver_receive_bank_space: the key frames of the
//                                    cameras' recordings in the span (count, first time, bytes)
//   request_mini_bank             -> on_..._saver_receive_bank_image per key frame from the given
//                                    time, at most count (data points to the frame's G2FRAME),
//                                    or on_..._saver_receive_bank_no_image; then
//                                    on_..._saver_receive_bank_no_audio if audio was asked for
//   request_clipcopy_scope        -> on_..._saver_receive_clipcopy_scope: a scope per recording of
//                                    the cameras within the span (empty when nothing is recorded)
//   request_clipcopy_measure_size -> the clip of the scope (from the key frame at or before its
//                                    begin to its end) is written by clip_container_writer, then
//                                    on_..._saver_receive_clipcopy_measure_size
//   request_clipcopy_size         -> on_..._saver_receive_clipcopy_size(FULL_COPIABLE when the
//                                    recording covers the asked span, else PARTIAL_COPIABLE,
//                                    clip length, clip begin and end, size info)
//   request_clipcopy(start)       -> one on_..._saver_receive_clipcopy_data per call: the next
//                                    64 KiB of the clip, completed with the last one
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GDK
{
	public class g2search
	{
		static int _next_handle;

		sealed class session : recorder_session<g2search_listener_saver>
		{
			public List<recorder_recording> bank_recordings = new List<recorder_recording>();
			public List<int> bank_frames = new List<int>();
			public bool bank_audio;
			public List<int> clip_cameras = new List<int>();
			public DateTime clip_from;
			public DateTime clip_to;
			public byte[] clip;
			public G2CLIPCOPY_STATUS.TYPE clip_status;
			public G2TIME clip_begin;
			public G2TIME clip_end;
			public int clip_offset = -1;
		}

		readonly int _handle = System.Threading.Interlocked.Increment(ref _next_handle);
		readonly object _lock = new object();
		readonly recorder_channels<g2search_listener, g2search_listener_saver, session> _channels = new recorder_channels<g2search_listener, g2search_listener_saver, session>();

		public void set_listener(g2search_listener listener)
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
		public int connect_ras(ref G2NETWORK_INFO info, out G2CONNECT_RES res)
		{
			res = new G2CONNECT_RES();
			return _channels.connect(new session(), info, (l, channel) => l.on_g2search_connected(_handle, channel),
				(l, channel, reason) => l.on_g2search_disconnected(_handle, channel, reason));
		}

		public bool is_disconnectable(int channel)
		{
			return _channels.is_open(channel);
		}

		public bool disconnect(int channel)
		{
			return _channels.disconnect(channel, v => v.on_g2search_saver_disconnected(_handle, channel, G2DISCONNECT_REASON.TYPE.NORMAL),
				l => l.on_g2search_disconnected(_handle, channel, G2DISCONNECT_REASON.TYPE.NORMAL));
		}

		session connected(int channel)
		{
			return _channels.connected(channel);
		}

		// the recordings of the cameras that overlap from..to, by camera and start
		static List<recorder_recording> recordings_in(List<int> cameras, DateTime from, DateTime to)
		{
			return recorder.recordings().FindAll(r => cameras.Contains(r.camera) && r.start < to && r.end > from);
		}

		public bool set_invoke_saver(int channel, g2search_listener_saver saver)
		{
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			s.saver = saver;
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
			info.name._string = "Recorder stand-in";
			info.version_hw._string = "1.0";
			info.version_sw._string = "1.0";
			info.version_build._string = "1";
			info.is_NVR = true;
			info.remote_search.version = (int)G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.VERSION.G2;
			info.remote_clip_copy.version = (int)G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY.VERSION.G2;
			info.remote_clip_copy.player_exclude = true;
			return true;
		}

		public bool get_authority(int channel, out G2RAS_AUTHORITY authority)
		{
			return _channels.get_authority(channel, out authority);
		}

		// The requests name their cameras themselves.
		public bool set_camera_list(int channel, uint cameras)
		{
			return connected(channel) != null;
		}

		// The recordings have no audio and the clip carries no player.
		public bool is_support(int channel, G2SEARCH_SUPPORT.QUERY query)
		{
			if (connected(channel) == null)
			{
				return false;
			}
			return query == G2SEARCH_SUPPORT.QUERY.MINIBANK_PLAYER
				|| query == G2SEARCH_SUPPORT.QUERY.CLIP_EXCLUDE_PLAYER
				|| query == G2SEARCH_SUPPORT.QUERY.CLIP_AVAIL_CHANNEL;
		}

		public bool request_mini_bank_begin(int channel)
		{
			session s = connected(channel);
			if (s == null || s.saver == null)
			{
				return false;
			}
			s.bank_recordings.Clear();
			s.bank_frames.Clear();
			return true;
		}

		// The bank is the key frames of the cameras' recordings within from..to.
		public bool request_mini_bank_space(int channel, DateTime from, DateTime to, uint cameras, bool audio)
		{
			session s = connected(channel);
			if (s == null || s.saver == null)
			{
				return false;
			}
			List<recorder_recording> recordings = new List<recorder_recording>();
			List<int> frames = new List<int>();
			ulong bytes = 0;
			foreach (recorder_recording r in recordings_in(recorder.cameras_of(cameras), from, to))
			{
				for (int i = r.start >= from ? 0 : r.index_of(from); i < r.frames.Count && r.time_of(i) < to; i++)
				{
					if (r.is_key(i) && r.time_of(i) >= from)
					{
						recordings.Add(r);
						frames.Add(i);
						bytes += (ulong)r.frames[i].Length;
					}
				}
			}
			lock (_lock)
			{
				s.bank_recordings = recordings;
				s.bank_frames = frames;
				s.bank_audio = audio;
			}
			int count = frames.Count;
			G2TIME start = count > 0 ? (G2TIME)recordings[0].time_of(frames[0]) : new G2TIME();
			int start_msec = count > 0 ? recordings[0].time_of(frames[0]).Millisecond : 0;
			_channels.post_saver(channel, v => v.on_g2search_saver_receive_bank_space(_handle, channel, count, 0, start, start_msec, bytes, 0));
			return true;
		}

		// Hands over at most count bank images from start (and msec) on.
		public bool request_mini_bank(int channel, int count, G2TIME start, int msec)
		{
			session s = connected(channel);
			if (s == null || s.saver == null)
			{
				return false;
			}
			DateTime from = ((DateTime)start).AddMilliseconds(msec);
			int sent = 0;
			for (int k = 0; k < s.bank_frames.Count && sent < count; k++)
			{
				recorder_recording r = s.bank_recordings[k];
				int index = s.bank_frames[k];
				if (r.time_of(index) < from)
				{
					continue;
				}
				sent++;
				_channels.post_saver(channel, v => recorder.deliver(r, index, (ref G2FRAME f) =>
				{
					IntPtr data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(G2FRAME)));
					try
					{
						Marshal.StructureToPtr(f, data, false);
						v.on_g2search_saver_receive_bank_image(_handle, channel, data);
					}
					finally
					{
						Marshal.FreeHGlobal(data);
					}
				}));
			}
			if (sent == 0)
			{
				_channels.post_saver(channel, v => v.on_g2search_saver_receive_bank_no_image(_handle, channel));
			}
			if (s.bank_audio)
			{
				_channels.post_saver(channel, v => v.on_g2search_saver_receive_bank_no_audio(_handle, channel));
			}
			return true;
		}

		public bool request_mini_bank_end(int channel)
		{
			session s = connected(channel);
			if (s == null)
			{
				return false;
			}
			lock (_lock)
			{
				s.bank_recordings = new List<recorder_recording>();
				s.bank_frames = new List<int>();
			}
			return true;
		}

		public bool request_clipcopy_scope(int channel, DateTime from, DateTime to, uint cameras)
		{
			session s = connected(channel);
			if (s == null || s.saver == null)
			{
				return false;
			}
			List<int> list = recorder.cameras_of(cameras);
			List<G2SCOPE> scopes = new List<G2SCOPE>();
			foreach (recorder_recording r in recordings_in(list, from, to))
			{
				G2SCOPE scope = new G2SCOPE();
				scope._begin = recorder.spot_of(r.start > from ? r.start : from);
				scope._end = recorder.spot_of(r.end < to ? r.end : to);
				scopes.Add(scope);
			}
			lock (_lock)
			{
				s.clip_cameras = list;
				s.clip_from = from;
				s.clip_to = to;
				s.clip = null;
			}
			G2SCOPE[] array = scopes.ToArray();
			_channels.post_saver(channel, v => v.on_g2search_saver_receive_clipcopy_scope(_handle, channel, array));
			return true;
		}

		// The clip holds the video only, so the structure asked for changes nothing.
		public bool request_clipcopy_structure(int channel, int reserved, bool exclude_player, bool reserved2)
		{
			session s = connected(channel);
			return s != null && s.saver != null;
		}

		// Writes the clip of the scope now, in the first camera of the scope request recorded
		// there; a clip over the size limit is refused.
		public bool request_clipcopy_measure_size(int channel, G2SCOPE scope, ulong limit, bool reserved)
		{
			session s = connected(channel);
			if (s == null || s.saver == null)
			{
				return false;
			}
			DateTime from = recorder.time_of(scope._begin);
			DateTime to = recorder.time_of(scope._end);
			recorder_recording r = recordings_in(s.clip_cameras, from, to).Find(x => x.start <= from && from < x.end);
			if (r == null)
			{
				return false;
			}
			int first, last;
			byte[] clip = r.clip(from, to, out first, out last);
			if ((ulong)clip.Length > limit)
			{
				return false;
			}
			lock (_lock)
			{
				s.clip = clip;
				s.clip_offset = -1;
				s.clip_status = r.start <= s.clip_from && r.end >= s.clip_to ? G2CLIPCOPY_STATUS.TYPE.FULL_COPIABLE : G2CLIPCOPY_STATUS.TYPE.PARTIAL_COPIABLE;
				s.clip_begin = (G2TIME)r.time_of(first);
				s.clip_end = (G2TIME)r.time_of(last + 1);
			}
			_channels.post_saver(channel, v => v.on_g2search_saver_receive_clipcopy_measure_size(_handle, channel));
			return true;
		}

		public bool request_clipcopy_size(int channel)
		{
			session s = connected(channel);
			if (s == null || s.saver == null || s.clip == null)
			{
				return false;
			}
			ulong size = (ulong)s.clip.Length;
			G2CLIPCOPY_STATUS.TYPE status = s.clip_status;
			G2TIME begin = s.clip_begin;
			G2TIME end = s.clip_end;
			G2CLIPCOPY_SIZE_INFO info = recorder.size_info(s.clip);
			_channels.post_saver(channel, v => v.on_g2search_saver_receive_clipcopy_size(_handle, channel, status, size, begin, end, ref info));
			return true;
		}

		// start = true copies from the beginning; every call hands over the next chunk.
		public bool request_clipcopy(int channel, bool start)
		{
			session s = connected(channel);
			byte[] clip;
			int at;
			lock (_lock)
			{
				if (s == null || s.saver == null || s.clip == null || (!start && s.clip_offset < 0))
				{
					return false;
				}
				clip = s.clip;
				at = start ? 0 : s.clip_offset;
				if (at >= clip.Length)
				{
					return false;
				}
				s.clip_offset = Math.Min(clip.Length, at + recorder.chunk_size);
			}
			_channels.post_saver(channel, v => recorder.chunk(clip, at, (data, size, progress) =>
				v.on_g2search_saver_receive_clipcopy_data(_handle, channel, at, size, data, progress, at + size == clip.Length)));
			return true;
		}
	}
}
