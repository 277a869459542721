// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to. The recorder is the folder named by the environment variable G2_RECORDER_DIR:
// recordings there are Annex-B elementary streams named <camera>_<yyyyMMddTHHmmss>_<fps>.hevc
// (or .h264) with a zero-based camera and the start in the recorder's local time, and
// accounts.txt holds user:password lines. Callbacks run on one dispatcher thread of its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace GDK
{
	internal sealed class recorder_recording
	{
		public int camera;
		public DateTime start;
		public int fps;
		public bool hevc;
		public string path;
		List<byte[]> _frames;
		bool[] _keys;
		int _width = -1;
		int _height;

		// Annex-B access units in order, start codes included, read on first use
		public List<byte[]> frames
		{
			get
			{
				lock (this)
				{
					if (_frames == null)
					{
						List<byte[]> list = recorder.cut_access_units(File.ReadAllBytes(path), hevc);
						_keys = new bool[list.Count];
						for (int i = 0; i < list.Count; i++)
						{
							_keys[i] = recorder.has_key_nal(list[i], hevc);
						}
						_frames = list;
					}
					return _frames;
				}
			}
		}
		public DateTime end
		{
			get { return time_of(frames.Count); }
		}
		public DateTime time_of(int index)
		{
			return start.AddTicks(index * TimeSpan.TicksPerSecond / fps);
		}
		// index of the frame shown at t (clamped to the recording)
		public int index_of(DateTime t)
		{
			long i = (t - start).Ticks * fps / TimeSpan.TicksPerSecond;
			return (int)Math.Max(0, Math.Min(frames.Count - 1, i));
		}
		public bool is_key(int index)
		{
			return frames != null && _keys[index];
		}
		// index of the key frame at or before t (the first frame when there is none)
		public int key_at_or_before(DateTime t)
		{
			int i = index_of(t);
			while (i > 0 && !is_key(i))
			{
				i--;
			}
			return i;
		}
		// the clip of from..to in the clip container: the frames first (the key frame at or before
		// from) to last (the last one before to)
		public byte[] clip(DateTime from, DateTime to, out int first, out int last)
		{
			first = key_at_or_before(from);
			List<byte[]> units = new List<byte[]>();
			last = first;
			for (int i = first; i < frames.Count && time_of(i) < to; i++)
			{
				units.Add(frames[i]);
				last = i;
			}
			return clip_container_writer.write(units, hevc, fps, time_of(first), camera);
		}
		// picture size, asked of ffprobe once
		public int width
		{
			get { probe_size(); return _width; }
		}
		public int height
		{
			get { probe_size(); return _height; }
		}
		void probe_size()
		{
			lock (this)
			{
				if (_width >= 0)
				{
					return;
				}
				_width = 0;
				_height = 0;
				byte[] text = recorder.run("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"" + path + "\"", null);
				string[] parts = (text == null ? "" : System.Text.Encoding.ASCII.GetString(text)).Trim().Split(',');
				int w, h;
				if (parts.Length >= 2 && int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h))
				{
					_width = w;
					_height = h;
				}
			}
		}
	}

	internal class recorder_session<V> where V : class
	{
		public bool connected;
		public V saver;
		// the clip copy: the cameras and span of the scope request, then the clip measured in it
		public List<int> clip_cameras = new List<int>();
		public DateTime clip_from;
		public DateTime clip_to;
		public byte[] clip;
		public G2CLIPCOPY_STATUS.TYPE clip_status;
		public DateTime clip_begin;
		public DateTime clip_end;
	}

	// What g2search and g2search_g2 share: the handle, the listener and the sessions by channel,
	// the calls that are alike in both, and the clip copy's scope and measure. Each class raises
	// its own callbacks through the on_ members.
	public abstract class recorder_search<L, V> where L : class where V : class
	{
		static int _next_handle;
		static int _next_channel;
		internal readonly int _handle = Interlocked.Increment(ref _next_handle);
		internal readonly object _lock = new object();
		internal L _listener;
		readonly Dictionary<int, recorder_session<V>> _sessions = new Dictionary<int, recorder_session<V>>();

		internal abstract void on_connected(L listener, int channel);
		internal abstract void on_disconnected(L listener, int channel, G2DISCONNECT_REASON.TYPE reason);
		internal abstract void on_saver_disconnected(V saver, int channel);
		internal virtual void on_saver_connected(V saver, int channel)
		{
		}

		public void set_listener(L listener)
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
				_sessions.Clear();
				_listener = null;
			}
		}

		// Returns the channel at once; the outcome follows 50 ms later (the login round trip) as
		// connected, or refused with the reason. The delay makes it unlikely, not impossible, that
		// the callback comes before the caller has stored the channel.
		internal int connect(recorder_session<V> s, G2NETWORK_INFO info)
		{
			int channel = Interlocked.Increment(ref _next_channel);
			lock (_lock)
			{
				_sessions[channel] = s;
			}
			G2DISCONNECT_REASON.TYPE? reason = recorder.check_connect(info._address, info._user_id, info._password);
			recorder.post(() =>
			{
				L l;
				lock (_lock)
				{
					l = _listener;
					if (reason == null)
					{
						s.connected = _sessions.ContainsKey(channel);
					}
					else
					{
						_sessions.Remove(channel);
					}
				}
				if (l != null && reason != null)
				{
					on_disconnected(l, channel, reason.Value);
				}
				else if (l != null && s.connected)
				{
					on_connected(l, channel);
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

		// ends the session; its saver, then the listener (while one is set) hear of it
		public bool disconnect(int channel)
		{
			recorder_session<V> s;
			lock (_lock)
			{
				if (!_sessions.TryGetValue(channel, out s))
				{
					return false;
				}
				_sessions.Remove(channel);
			}
			L l = _listener;
			V saver = s.saver;
			recorder.post(() =>
			{
				if (saver != null)
				{
					on_saver_disconnected(saver, channel);
				}
				if (l != null && _listener != null)
				{
					on_disconnected(l, channel, G2DISCONNECT_REASON.TYPE.NORMAL);
				}
			});
			return true;
		}

		internal recorder_session<V> session_of(int channel)
		{
			lock (_lock)
			{
				recorder_session<V> s;
				return _sessions.TryGetValue(channel, out s) && s.connected ? s : null;
			}
		}

		// posts a call to the listener unless the session has gone meanwhile
		internal void post(int channel, Action<L> call)
		{
			recorder.post(() =>
			{
				L l = _listener;
				if (l != null && session_of(channel) != null)
				{
					call(l);
				}
			});
		}

		// posts a call to the saver unless the session or the saver has gone meanwhile
		internal void post_saver(int channel, Action<V> call)
		{
			recorder.post(() =>
			{
				recorder_session<V> s = session_of(channel);
				if (s != null && s.saver != null)
				{
					call(s.saver);
				}
			});
		}

		public bool set_invoke_saver(int channel, V saver)
		{
			recorder_session<V> s = session_of(channel);
			if (s == null)
			{
				return false;
			}
			s.saver = saver;
			post_saver(channel, v => on_saver_connected(v, channel));
			return true;
		}

		public bool set_revoke_saver(int channel)
		{
			lock (_lock)
			{
				recorder_session<V> s;
				if (!_sessions.TryGetValue(channel, out s))
				{
					return false;
				}
				s.saver = null;
				return true;
			}
		}

		// a connected session may search and copy clips
		public bool get_authority(int channel, out G2RAS_AUTHORITY authority)
		{
			authority = new G2RAS_AUTHORITY();
			if (session_of(channel) == null)
			{
				return false;
			}
			authority._authority = (int)(G2RAS_AUTHORITY.TYPE.AUTHORITY_SEARCH | G2RAS_AUTHORITY.TYPE.AUTHORITY_CLIP_COPY);
			return true;
		}

		// the recorder's identity (the one clip_container_writer writes into every clip) and its
		// search and clip copy capabilities over the cameras that have recordings
		public bool get_product_info(int channel, out G2_PRODUCT_INFO info)
		{
			info = new G2_PRODUCT_INFO();
			if (session_of(channel) == null)
			{
				return false;
			}
			int cameras = 0;
			foreach (recorder_recording r in recorder.recordings())
			{
				cameras = Math.Max(cameras, r.camera + 1);
			}
			info.name._string = clip_container_writer.product_name;
			info.version_hw._string = clip_container_writer.hardware_version;
			info.version_sw._string = clip_container_writer.firmware_version;
			info.version_build._string = clip_container_writer.build_version;
			info.type = (int)G2_PRODUCT_INFO.TYPE.NVR;
			info.is_NVR = true;
			info.is_search_version_G2 = true;
			info.is_port_unity = true;
			info.remote_search.version = (int)G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.VERSION.G2;
			info.remote_search.tick_type = (int)G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.TICK_TYPE.MILLISECOND;
			info.remote_search.stream_count = cameras;
			info.remote_clip_copy.version = (int)G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY.VERSION.G2;
			info.remote_clip_copy.available_channels = cameras;
			info.remote_clip_copy.player_exclude = true;
			info.remote_clip_copy.partial_clip = true;
			return true;
		}

		// The scopes of the cameras' recordings within from..to, each cut to the span, which is
		// kept with the cameras as the clip copy's request.
		internal G2SCOPE[] clip_scope(recorder_session<V> s, List<int> cameras, DateTime from, DateTime to)
		{
			lock (_lock)
			{
				s.clip_cameras = cameras;
				s.clip_from = from;
				s.clip_to = to;
				s.clip = null;
			}
			return recorder.scopes(cameras, from, to);
		}

		// Writes the clip of the scope now, from the first recording of the cameras there (a begin
		// before the recording starts is taken from its start): full copiable when that recording
		// covers the span of the scope request, else partial. Refused when nothing is recorded
		// there or the clip is over the limit.
		internal bool clip_measure(recorder_session<V> s, List<int> cameras, G2SCOPE scope, ulong limit)
		{
			DateTime from = recorder.time_of(scope._begin);
			DateTime to = recorder.time_of(scope._end);
			List<recorder_recording> list = recorder.recordings(cameras, from, to);
			if (list.Count == 0)
			{
				return false;
			}
			recorder_recording r = list[0];
			int first, last;
			byte[] clip = r.clip(from, to, out first, out last);
			if ((ulong)clip.Length > limit)
			{
				return false;
			}
			lock (_lock)
			{
				s.clip = clip;
				s.clip_status = r.start <= s.clip_from && r.end >= s.clip_to ? G2CLIPCOPY_STATUS.TYPE.FULL_COPIABLE : G2CLIPCOPY_STATUS.TYPE.PARTIAL_COPIABLE;
				s.clip_begin = r.time_of(first);
				s.clip_end = r.time_of(last + 1);
			}
			return true;
		}
	}

	internal static class recorder
	{
		public const int chunk_size = 64 * 1024;
		static readonly object _lock = new object();
		static readonly Queue<Action> _queue = new Queue<Action>();
		static Thread _thread;
		static readonly List<Timer> _timers = new List<Timer>();
		static readonly Dictionary<string, recorder_recording> _cache = new Dictionary<string, recorder_recording>();
		static readonly Regex _name = new Regex(@"^(\d+)_(\d{8}T\d{6})_(\d+)\.(hevc|h264)$", RegexOptions.IgnoreCase);

		public static string folder()
		{
			return Environment.GetEnvironmentVariable("G2_RECORDER_DIR");
		}

		// a clip is delivered as one slice
		public static G2CLIPCOPY_SIZE_INFO size_info(byte[] clip)
		{
			G2CLIPCOPY_SIZE_INFO info = new G2CLIPCOPY_SIZE_INFO();
			info._info = new G2PLAY_CLIPCOPY_SIZE[G2CLIPCOPY_SIZE_INFO.MAX_SLICE];
			info._info[0]._size = (uint)clip.Length;
			info._info_len = 1;
			return info;
		}

		// null when the connection is accepted; otherwise the reason to report
		public static G2DISCONNECT_REASON.TYPE? check_connect(string host, string user, string password)
		{
			if (!is_this_machine(host))
			{
				return G2DISCONNECT_REASON.TYPE.HOST_UNREACHABLE;
			}
			string dir = folder();
			if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
			{
				return G2DISCONNECT_REASON.TYPE.SERVICE_UNAVAILABLE;
			}
			string accounts = Path.Combine(dir, "accounts.txt");
			if (File.Exists(accounts))
			{
				foreach (string line in File.ReadAllLines(accounts))
				{
					string l = line.TrimEnd('\r');
					int colon = l.IndexOf(':');
					if (colon > 0 && l.Substring(0, colon) == (user ?? "") && l.Substring(colon + 1) == (password ?? ""))
					{
						return null;
					}
				}
			}
			return G2DISCONNECT_REASON.TYPE.LOGIN_FAILED;
		}

		// only this machine is accepted, as a loopback address
		static bool is_this_machine(string host)
		{
			IPAddress ip;
			return IPAddress.TryParse((host ?? "").Trim().TrimStart('[').TrimEnd(']'), out ip) && IPAddress.IsLoopback(ip);
		}

		// every recording in the folder, ordered by camera and start; frames are read on first use
		public static List<recorder_recording> recordings()
		{
			List<recorder_recording> list = new List<recorder_recording>();
			string dir = folder();
			if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
			{
				return list;
			}
			foreach (string file in Directory.GetFiles(dir))
			{
				Match m = _name.Match(Path.GetFileName(file));
				if (!m.Success)
				{
					continue;
				}
				string key = file + "|" + File.GetLastWriteTimeUtc(file).Ticks + "|" + new FileInfo(file).Length;
				recorder_recording r;
				lock (_cache)
				{
					if (!_cache.TryGetValue(key, out r))
					{
						r = new recorder_recording();
						r.camera = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
						r.start = DateTime.ParseExact(m.Groups[2].Value, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
						r.fps = Math.Max(1, int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
						r.hevc = string.Equals(m.Groups[4].Value, "hevc", StringComparison.OrdinalIgnoreCase);
						r.path = file;
						_cache[key] = r;
					}
				}
				list.Add(r);
			}
			list.Sort((a, b) => a.camera != b.camera ? a.camera.CompareTo(b.camera) : a.start.CompareTo(b.start));
			return list;
		}

		// the recordings of the cameras that overlap from..to, by camera and start
		public static List<recorder_recording> recordings(List<int> cameras, DateTime from, DateTime to)
		{
			return recordings().FindAll(r => cameras.Contains(r.camera) && r.start < to && r.end > from);
		}

		// a scope per recording of the cameras within from..to, cut to the span
		public static G2SCOPE[] scopes(List<int> cameras, DateTime from, DateTime to)
		{
			return recordings(cameras, from, to).ConvertAll(r =>
			{
				G2SCOPE scope = new G2SCOPE();
				scope._begin = spot_of(r.start > from ? r.start : from);
				scope._end = spot_of(r.end < to ? r.end : to);
				return scope;
			}).ToArray();
		}

		// Cuts an Annex-B stream into access units (start codes kept). A unit ends before the
		// first non-VCL unit that may open an access unit, or the first slice of a new picture,
		// once the current unit holds a slice.
		public static List<byte[]> cut_access_units(byte[] annexb, bool hevc)
		{
			List<byte[]> units = new List<byte[]>();
			List<int> starts = new List<int>();   // offset of each start code (3 or 4 bytes)
			List<int> payloads = new List<int>(); // offset of each NAL header
			int n = annexb.Length;
			for (int i = 0; i + 2 < n; i++)
			{
				if (annexb[i] == 0 && annexb[i + 1] == 0 && annexb[i + 2] == 1)
				{
					starts.Add(i > 0 && annexb[i - 1] == 0 ? i - 1 : i);
					payloads.Add(i + 3);
					i += 2;
				}
			}
			int au_begin = -1;
			bool has_slice = false;
			for (int k = 0; k < starts.Count; k++)
			{
				int p = payloads[k];
				if (p >= n)
				{
					break;
				}
				bool vcl, opens;
				if (hevc)
				{
					int type = (annexb[p] >> 1) & 0x3F;
					vcl = type < 32;
					bool first_slice = vcl && p + 2 < n && (annexb[p + 2] & 0x80) != 0;
					opens = vcl ? first_slice : (type >= 32 && type <= 35) || type == 39 || (type >= 41 && type <= 44) || (type >= 48 && type <= 55);
				}
				else
				{
					int type = annexb[p] & 0x1F;
					vcl = type >= 1 && type <= 5;
					bool first_slice = vcl && p + 1 < n && (annexb[p + 1] & 0x80) != 0;
					opens = vcl ? first_slice : (type >= 6 && type <= 9) || (type >= 14 && type <= 18);
				}
				if (au_begin < 0)
				{
					au_begin = starts[k];
				}
				else if (opens && has_slice)
				{
					units.Add(slice(annexb, au_begin, starts[k]));
					au_begin = starts[k];
					has_slice = false;
				}
				if (vcl)
				{
					has_slice = true;
				}
			}
			if (au_begin >= 0)
			{
				units.Add(slice(annexb, au_begin, n));
			}
			return units;
		}

		static byte[] slice(byte[] data, int from, int to)
		{
			// a trailing zero belongs to the next start code
			while (to > from && data[to - 1] == 0)
			{
				to--;
			}
			byte[] r = new byte[to - from];
			Buffer.BlockCopy(data, from, r, 0, r.Length);
			return r;
		}

		// true when the access unit holds an IRAP (HEVC) or IDR (H.264) slice
		public static bool has_key_nal(byte[] au, bool hevc)
		{
			for (int i = 0; i + 3 < au.Length; i++)
			{
				if (au[i] == 0 && au[i + 1] == 0 && au[i + 2] == 1)
				{
					byte h = au[i + 3];
					if (hevc ? (((h >> 1) & 0x3F) >= 16 && ((h >> 1) & 0x3F) <= 23) : (h & 0x1F) == 5)
					{
						return true;
					}
					i += 2;
				}
			}
			return false;
		}

		public static List<int> cameras_of(uint bits)
		{
			List<int> cameras = new List<int>();
			for (int i = 0; i < 32; i++)
			{
				if ((bits & (1u << i)) != 0)
				{
					cameras.Add(i);
				}
			}
			return cameras;
		}

		public static G2SPOT spot_of(DateTime t)
		{
			G2SPOT spot = new G2SPOT();
			spot._time = (G2TIME)t;
			spot._tick = (uint)t.Millisecond;
			return spot;
		}

		public static DateTime time_of(G2SPOT spot)
		{
			return ((DateTime)spot._time).AddMilliseconds(spot._tick);
		}

		// calls call with bytes[at, at + size) copied to native memory, freed afterwards
		static void native(byte[] bytes, int at, int size, Action<IntPtr> call)
		{
			IntPtr data = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.Copy(bytes, at, data, size);
				call(data);
			}
			finally
			{
				Marshal.FreeHGlobal(data);
			}
		}

		public delegate void frame_callback(ref G2FRAME frame);

		// G2FRAME of frame index of the recording, its payload in native memory for the call
		public static void deliver(recorder_recording r, int index, frame_callback call)
		{
			byte[] payload = r.frames[index];
			native(payload, 0, payload.Length, data =>
			{
				G2FRAME frame = new G2FRAME();
				frame._channel = r.camera;
				frame._type = (int)(r.is_key(index) ? G2FRAME.TYPE.I_FRAME : G2FRAME.TYPE.P_FRAME);
				frame._decoder = (int)(r.hevc ? G2DECODER_CODEC.TYPE.HEVC : G2DECODER_CODEC.TYPE.H264);
				frame._local_time = (G2TIME)r.time_of(index);
				frame._spot = spot_of(r.time_of(index));
				frame._width = (ushort)r.width;
				frame._height = (ushort)r.height;
				frame._data = data;
				frame._index._data_size = (uint)payload.Length;
				call(ref frame);
			});
		}

		// the clip's chunk at offset at in native memory for the call, with its size and the percent
		// of the clip copied with it
		public static void chunk(byte[] clip, int at, Action<IntPtr, int, int> call)
		{
			int size = Math.Min(chunk_size, clip.Length - at);
			native(clip, at, size, data => call(data, size, (int)((long)(at + size) * 100 / clip.Length)));
		}

		// runs callback on the stand-in's own dispatcher thread (one thread, FIFO), never inline
		public static void post(Action callback)
		{
			lock (_lock)
			{
				_queue.Enqueue(callback);
				if (_thread == null)
				{
					_thread = new Thread(dispatch);
					_thread.IsBackground = true;
					_thread.Name = "recorder stand-in dispatcher";
					_thread.Start();
				}
				Monitor.Pulse(_lock);
			}
		}

		// runs callback on the dispatcher thread once delay_ms have passed (a connection's
		// handshake); the caller has most likely taken the return value of its call by then, but
		// nothing waits for it
		public static void post(Action callback, int delay_ms)
		{
			Timer timer = null;
			timer = new Timer(state =>
			{
				post(callback);
				lock (_timers)
				{
					_timers.Remove(timer);
				}
				timer.Dispose();
			});
			lock (_timers)
			{
				_timers.Add(timer);
			}
			timer.Change(delay_ms, Timeout.Infinite);
		}

		static void dispatch()
		{
			while (true)
			{
				Action a;
				lock (_lock)
				{
					while (_queue.Count == 0)
					{
						Monitor.Wait(_lock);
					}
					a = _queue.Dequeue();
				}
				try
				{
					a();
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("recorder stand-in: callback threw: " + ex.Message);
				}
			}
		}

		// runs a program (ffmpeg, ffprobe) and returns its standard output, or null when it fails
		public static byte[] run(string program, string arguments, byte[] stdin)
		{
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo(program, arguments);
				psi.UseShellExecute = false;
				psi.RedirectStandardOutput = true;
				psi.RedirectStandardError = true;
				psi.RedirectStandardInput = stdin != null;
				psi.CreateNoWindow = true;
				using (Process p = Process.Start(psi))
				{
					p.ErrorDataReceived += (s, e) => { };
					p.BeginErrorReadLine();
					if (stdin != null)
					{
						Thread writer = new Thread(() =>
						{
							try
							{
								p.StandardInput.BaseStream.Write(stdin, 0, stdin.Length);
								p.StandardInput.Close();
							}
							catch (Exception)
							{
							}
						});
						writer.Start();
					}
					MemoryStream output = new MemoryStream();
					p.StandardOutput.BaseStream.CopyTo(output);
					p.WaitForExit();
					return p.ExitCode == 0 ? output.ToArray() : null;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
