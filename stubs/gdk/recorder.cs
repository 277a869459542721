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
		// the clip of from..to in the clip container: the frames first (the key frame at or before
		// from) to last (the last one before to)
		public byte[] clip(DateTime from, DateTime to, out int first, out int last)
		{
			first = index_of(from);
			while (first > 0 && !is_key(first))
			{
				first--;
			}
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
	}

	// The listener and the sessions (by channel) of a search object, g2search or g2search_g2.
	internal sealed class recorder_channels<L, V, S> where L : class where V : class where S : recorder_session<V>
	{
		static int _next_channel;
		readonly object _lock = new object();
		readonly Dictionary<int, S> _sessions = new Dictionary<int, S>();
		public L listener;

		public void clear()
		{
			lock (_lock)
			{
				_sessions.Clear();
				listener = null;
			}
		}

		// Returns the channel at once; the outcome follows 50 ms later (the login round trip, so the
		// caller has stored the channel by then) as connected, or refused with the reason.
		public int connect(S s, G2NETWORK_INFO info, Action<L, int> connected, Action<L, int, G2DISCONNECT_REASON.TYPE> refused)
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
					l = listener;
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
					refused(l, channel, reason.Value);
				}
				else if (l != null && s.connected)
				{
					connected(l, channel);
				}
			}, 50);
			return channel;
		}

		public bool is_open(int channel)
		{
			lock (_lock)
			{
				return _sessions.ContainsKey(channel);
			}
		}

		// ends the session; its saver, then the listener (while one is set) hear of it
		public bool disconnect(int channel, Action<V> saver_gone, Action<L> gone)
		{
			S s;
			lock (_lock)
			{
				if (!_sessions.TryGetValue(channel, out s))
				{
					return false;
				}
				_sessions.Remove(channel);
			}
			L l = listener;
			V saver = s.saver;
			recorder.post(() =>
			{
				if (saver != null)
				{
					saver_gone(saver);
				}
				if (l != null && listener != null)
				{
					gone(l);
				}
			});
			return true;
		}

		public S connected(int channel)
		{
			lock (_lock)
			{
				S s;
				return _sessions.TryGetValue(channel, out s) && s.connected ? s : null;
			}
		}

		// posts a call to the listener unless the session has gone meanwhile
		public void post(int channel, Action<L> call)
		{
			recorder.post(() =>
			{
				L l = listener;
				if (l != null && connected(channel) != null)
				{
					call(l);
				}
			});
		}

		// posts a call to the saver unless the session or the saver has gone meanwhile
		public void post_saver(int channel, Action<V> call)
		{
			recorder.post(() =>
			{
				S s = connected(channel);
				if (s != null && s.saver != null)
				{
					call(s.saver);
				}
			});
		}

		public bool revoke_saver(int channel)
		{
			lock (_lock)
			{
				S s;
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
			if (connected(channel) == null)
			{
				return false;
			}
			authority._authority = (int)(G2RAS_AUTHORITY.TYPE.AUTHORITY_SEARCH | G2RAS_AUTHORITY.TYPE.AUTHORITY_CLIP_COPY);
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

		static bool is_this_machine(string host)
		{
			if (string.IsNullOrEmpty(host))
			{
				return false;
			}
			string h = host.Trim().TrimStart('[').TrimEnd(']');
			IPAddress ip;
			if (IPAddress.TryParse(h, out ip))
			{
				if (IPAddress.IsLoopback(ip))
				{
					return true;
				}
				try
				{
					foreach (IPAddress own in Dns.GetHostAddresses(Dns.GetHostName()))
					{
						if (own.Equals(ip))
						{
							return true;
						}
					}
				}
				catch (Exception)
				{
				}
				return false;
			}
			if (string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(h, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			try
			{
				string name = Dns.GetHostName();
				return string.Equals(h, name, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(h, Dns.GetHostEntry(name).HostName, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				return false;
			}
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
		// handshake), so it never races the caller taking the return value of the call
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
