// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to: the older search session g2search, with its mini bank and its playerless clip
// copy. The recorder is the folder in G2_RECORDER_DIR (see recorder.cs). Every callback is posted
// to the stand-in's dispatcher thread, never raised inside the call that asked for it.
//
// Callback order:
//   connect_ras                   -> on_g2search_connected, or on_g2search_disconnected(reason),
//                                    50 ms after the call returned
//   disconnect                    -> on_g2search_disconnected(NORMAL) (and the saver's, if invoked)
// Saver (set_invoke_saver):
//   request_mini_bank_space       -> on_g2search_saver_receive_bank_space: the key frames of the
//                                    cameras' recordings in the span (count, first time, bytes)
//   request_mini_bank             -> on_..._saver_receive_bank_image per key frame from the given
//                                    time, at most count (data points to the frame's G2FRAME),
//                                    or on_..._saver_receive_bank_no_image; then
//                                    on_..._saver_receive_bank_no_audio if audio was asked for
//   request_clipcopy_scope        -> on_..._saver_receive_clipcopy_scope: recorder_search.clip_scope
//                                    (empty when nothing is recorded)
//   request_clipcopy_measure_size -> recorder_search.clip_measure, then
//                                    on_..._saver_receive_clipcopy_measure_size
//   request_clipcopy_size         -> on_..._saver_receive_clipcopy_size(the measured status, clip
//                                    length, clip begin and end, size info)
//   request_clipcopy(start)       -> one on_..._saver_receive_clipcopy_data per call: the next
//                                    64 KiB of the clip, completed with the last one
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GDK
{
	public class g2search : recorder_search<g2search_listener, g2search_listener_saver>
	{
		sealed class session : recorder_session<g2search_listener_saver>
		{
			public List<recorder_recording> bank_recordings = new List<recorder_recording>();
			public List<int> bank_frames = new List<int>();
			public bool bank_audio;
			public int clip_offset = -1;
		}

		internal override void on_connected(g2search_listener listener, int channel)
		{
			listener.on_g2search_connected(_handle, channel);
		}

		internal override void on_disconnected(g2search_listener listener, int channel, G2DISCONNECT_REASON.TYPE reason)
		{
			listener.on_g2search_disconnected(_handle, channel, reason);
		}

		internal override void on_saver_disconnected(g2search_listener_saver saver, int channel)
		{
			saver.on_g2search_saver_disconnected(_handle, channel, G2DISCONNECT_REASON.TYPE.NORMAL);
		}

		// Returns the channel at once; the outcome follows as connected or disconnected.
		public int connect_ras(ref G2NETWORK_INFO info, out G2CONNECT_RES res)
		{
			res = new G2CONNECT_RES();
			return connect(new session(), info);
		}

		session connected(int channel)
		{
			return (session)session_of(channel);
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
			foreach (recorder_recording r in recorder.recordings(recorder.cameras_of(cameras), from, to))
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
			post_saver(channel, v => v.on_g2search_saver_receive_bank_space(_handle, channel, count, 0, start, start_msec, bytes, 0));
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
				post_saver(channel, v => recorder.deliver(r, index, (ref G2FRAME f) =>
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
				post_saver(channel, v => v.on_g2search_saver_receive_bank_no_image(_handle, channel));
			}
			if (s.bank_audio)
			{
				post_saver(channel, v => v.on_g2search_saver_receive_bank_no_audio(_handle, channel));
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
			G2SCOPE[] array = clip_scope(s, recorder.cameras_of(cameras), from, to);
			post_saver(channel, v => v.on_g2search_saver_receive_clipcopy_scope(_handle, channel, array));
			return true;
		}

		// The clip holds the video only, so the structure asked for changes nothing.
		public bool request_clipcopy_structure(int channel, int reserved, bool exclude_player, bool reserved2)
		{
			session s = connected(channel);
			return s != null && s.saver != null;
		}

		// Measures in the cameras of the scope request.
		public bool request_clipcopy_measure_size(int channel, G2SCOPE scope, ulong limit, bool reserved)
		{
			session s = connected(channel);
			if (s == null || s.saver == null || !clip_measure(s, s.clip_cameras, scope, limit))
			{
				return false;
			}
			lock (_lock)
			{
				s.clip_offset = -1;
			}
			post_saver(channel, v => v.on_g2search_saver_receive_clipcopy_measure_size(_handle, channel));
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
			G2TIME begin = (G2TIME)s.clip_begin;
			G2TIME end = (G2TIME)s.clip_end;
			G2CLIPCOPY_SIZE_INFO info = recorder.size_info(s.clip);
			post_saver(channel, v => v.on_g2search_saver_receive_clipcopy_size(_handle, channel, status, size, begin, end, ref info));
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
			post_saver(channel, v => recorder.chunk(clip, at, (data, size, progress) =>
				v.on_g2search_saver_receive_clipcopy_data(_handle, channel, at, size, data, progress, at + size == clip.Length)));
			return true;
		}
	}
}
