/*
 * Connects to a recorder over a g2search_g2 session, asks it for a clip-copy scope for one camera
 * and time range, has the device measure the copy size, and then downloads the clip data into the
 * output file and returns a text report. Run drives these steps on the calling thread and blocks
 * on two ManualResetEvents. The listener callbacks move the stages forward and record progress in
 * shared fields. Either the last FINALIZE job sets _completed, or Fail stores the first error and
 * wakes both waits. A one-shot timer asks for the size again while the device says measuring is
 * not finished, and Run calls Dispose first so that an instance can run again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;

using System.Text;

using GDK;

namespace tester_app_mp4_exporter
{
	/// <summary>
	/// Implements both the session listener and the saver listener, but only the connection,
	/// disconnection, scope, size, data, password, cancel and job callbacks do any work.
	/// </summary>
	internal sealed class G2ClipCopyProbeService : g2search_g2_listener, g2search_g2_listener_saver, IDisposable
	{
		public bool Success
		{
			get
			{
				// A file left behind by a failed or unfinished copy does not count, because the
				// download flag is set only when the last FINALIZE job ends.
				return _failure == null && File.Exists(_options.OutputPath) && _clipcopyDownloadComplete;
			}
		}

		public string Run(ExportCliOptions options)
		{
			// Releases the search session, timer, file and handles of an earlier run.
			Dispose();
			_options = options;
			// Scratch space for copying native chunks into managed memory, which the data callback
			// enlarges when a chunk does not fit.
			_buffer = new byte[64 * 1024];
			_failure = null;
			_clipcopyDownloadComplete = false;
			_stopRequested = false;
			// -1 means no channel yet. The connected callback, the timer tick and Dispose all test
			// for this value.
			_channel = -1;
			_scopeResolved = false;
			_writtenBytes = 0;
			_expectedBytes = 0;
			_progress = 0;
			_lastJob = string.Empty;
			_lastError = string.Empty;
			_stage = "initializing";
			// WaitFor measures its timeout from this timestamp, and SetStage, Fail and the size,
			// data and job callbacks refresh it, so the timeout limits idle time rather than total
			// time.
			_lastActivityUtc = DateTime.UtcNow;
			_channels = new g2channel_set(options.Camera);
			RecreateEvent(ref _connected);
			RecreateEvent(ref _completed);

			_search = new g2search_g2();
			_search.set_listener(this);
			_search.startup(1);
			// The timer starts disarmed, and only a NOT_COMPLETED size reply arms it, each time
			// for a single tick.
			_measureTimer = new Timer(OnMeasureTimerTick, null, Timeout.Infinite, Timeout.Infinite);

			var info = new G2NETWORK_INFO();
			info._address = options.Host;
			info._user_id = options.User;
			info._password = options.Password ?? string.Empty;
			info.set_port(G2NETWORK_INFO.PORT_TYPE.SEARCH_PORT, options.Port);
			SetStage("connecting-search-g2");

			G2CONNECT_RES connectRes;
			// A negative result means the connection failed, and connectRes carries the error
			// detail that BuildConnectError turns into text.
			_channel = _search.connect_ras(ref info, options.PortUnity, out connectRes);
			if (_channel < 0)
				throw new InvalidOperationException(BuildConnectError(connectRes));

			// Fail also sets _connected, so WaitFor may return because of a stored failure rather
			// than a real connection, which is why _failure is checked next.
			WaitFor(_connected, TimeSpan.FromSeconds(options.TimeoutSeconds), "Timed out while waiting for clipcopy probe connection.");
			if (_failure != null)
				throw _failure;

			// Registers this object as the saver for the channel, so the scope, size, data and job
			// replies reach the saver callbacks below.
			_search.set_invoke_saver(_channel, this);
			_search.get_product_info(_channel, out _productInfo);
			_search.get_remote_clipcopy_caps(_channel, out _clipcopyCaps);
			_search.get_authority(_channel, out _authority);
			// The flag lets BuildReport print the enabled-channel set only once this query has
			// run.
			_search.request_clipcopy_enable_channelset(_channel, out _enabledChannels);
			_haveEnabledChannels = true;

			var rollback = new G2ROLLBACK_INFO(options.Camera);
			if (!_search.set_camera_list_interest(_channel, _channels))
				throw new InvalidOperationException("Failed to set clipcopy probe camera interest.");
			bool configChanged;
			if (!_search.set_camera_list(_channel, _channels, rollback, false, out configChanged))
				throw new InvalidOperationException("Failed to set clipcopy probe camera list.");

			SetStage("requesting-clipcopy-scope");
			// The reply comes through on_g2search_g2_saver_receive_scope_list, not the plain scope
			// callback.
			if (!_search.request_scope_list(_channel, (G2TIME)options.From, (G2TIME)options.To, _channels, (int)G2PLAY_SCOPE_TYPE.TYPE.CLIP_COPY))
				throw new InvalidOperationException("request_scope_list(CLIP_COPY) was rejected.");

			// Because the callbacks refresh the activity time, a long download that keeps
			// receiving data does not hit this timeout.
			WaitFor(_completed, TimeSpan.FromSeconds(options.TimeoutSeconds), "Timed out while waiting for search_g2 clipcopy probe.");
			if (_failure != null)
				throw _failure;

			var report = BuildReport();
			if (!string.IsNullOrWhiteSpace(options.ReportPath))
			{
				var directory = Path.GetDirectoryName(options.ReportPath);
				if (!string.IsNullOrWhiteSpace(directory))
					Directory.CreateDirectory(directory);
				File.WriteAllText(options.ReportPath, report, Encoding.UTF8);
			}

			return report;
		}

		public void Dispose()
		{
			// Closing the file and stopping the timer first keeps later polls and writes from
			// touching the session while it is being torn down.
			CloseFile();
			if (_measureTimer != null)
			{
				_measureTimer.Dispose();
				_measureTimer = null;
			}

			if (_search != null)
			{
				// Errors while revoking or disconnecting are swallowed so that cleanup and the
				// disposal of the events still run.
				try
				{
					// Set before the disconnect so that the disconnected callbacks treat it as
					// expected and do not call Fail.
					_stopRequested = true;
					if (_channel >= 0)
						_search.set_revoke_saver(_channel);
					if (_channel >= 0 && _search.is_disconnectable(_channel))
					{
						_search.disconnect(_channel);
						// Pumps the Windows Forms message queue in 15 ms steps for a fixed 2.5 s
						// after the disconnect, with no early exit, before calling cleanup.
						var deadline = DateTime.UtcNow.AddMilliseconds(2500);
						while (DateTime.UtcNow < deadline)
						{
							System.Windows.Forms.Application.DoEvents();
							Thread.Sleep(15);
						}
					}
				}
				catch
				{
				}
				_search.cleanup();
				_search = null;
			}

			// The events are null after this, which is why Fail checks them for null before
			// setting them.
			DisposeEvent(ref _connected);
			DisposeEvent(ref _completed);
		}

		public void on_g2search_g2_connected(int handle, int channel)
		{
			// A connection on any channel other than the one this probe opened is dropped straight
			// away. Before connect_ras has returned the channel is not known yet, and the
			// connection is the probe's own.
			if (_channel >= 0 && channel != _channel)
			{
				_search.disconnect(channel);
				return;
			}
			SetStage("connected-search-g2");
			_connected.Set();
		}

		public void on_g2search_g2_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason)
		{
			if (_stopRequested)
				return;
			// Any disconnect outside Dispose becomes a failure, and Fail then wakes whichever wait
			// is active.
			Fail("search_g2 disconnected: " + g2foundation.get_string_disconnect_reason(reason));
		}

		public void on_g2search_g2_query_options_search_base(int handle, int channel, ref G2SEARCH_G2_OPTIONS_SEARCH_BASE options) { }
		public void on_g2search_g2_query_options_player(int handle, int channel, ref G2SEARCH_G2_OPTIONS_PLAYER options) { }
		public void on_g2search_g2_receive_record_time_info_load(int handle, int channel, ref G2RECORD_TIME_INFO rti) { }
		public void on_g2search_g2_receive_record_time_info_load_end(int handle, int channel, G2RECORD_TIME_INFO.RESOLUTION resolution, G2RECORD_TIME_INFO.COMMAND command) { }
		public void on_g2search_g2_receive_frame_data(int handle, int channel, ref G2FRAME frame) { }
		public void on_g2search_g2_receive_text_in(int handle, int channel, ref G2EVENT ei) { }
		public void on_g2search_g2_receive_event(int handle, int channel, ref G2EVENT ei) { }
		public void on_g2search_g2_receive_anpr(int handle, int channel, ref G2EVENT ei) { }
		public void on_g2search_g2_receive_notify_command_begin(int handle, int channel, G2PLAYER.COMMAND_AND_SPEED command) { }
		public void on_g2search_g2_receive_notify_command_end(int handle, int channel, G2PLAYER.COMMAND_AND_SPEED command) { }
		public void on_g2search_g2_receive_notify_play_speed_changed(int handle, int channel, G2PLAYER.COMMAND_AND_SPEED speed) { }
		public void on_g2search_g2_receive_notify_frame_not_found(int handle, int channel, G2SPOT spot, G2PLAYER.PRECISION precision) { }
		public void on_g2search_g2_receive_notify_out_of_scope(int handle, int channel, G2PLAYER.OUT_OF_SCOPE status) { }
		public void on_g2search_g2_receive_notify_get_rollback_info(int handle, int channel, ref G2ROLLBACK_INFO rbi) { }
		public void on_g2search_g2_receive_notify_player_error(int handle, int channel, G2PLAYER.PLAYER_ERROR error) { }
		public void on_g2search_g2_receive_event_log_load_end(int handle, int channel, G2EVENT[] list) { }
		public void on_g2search_g2_receive_event_log_load_stop(int handle, int channel, G2EVENT[] list) { }
		public void on_g2search_g2_receive_text_in_log_load_end(int handle, int channel, G2EVENT[] list) { }
		public void on_g2search_g2_receive_text_in_log_load_stop(int handle, int channel, G2EVENT[] list) { }
		public void on_g2search_g2_receive_anpr_record_load_end(int handle, int channel, G2EVENT[] list) { }
		public void on_g2search_g2_receive_anpr_record_load_stop(int handle, int channel, G2EVENT[] list) { }
		public void on_g2search_g2_receive_gps_data_record_load_end(int handle, int channel, G2EVENT[] list) { }
		public void on_g2search_g2_receive_gps_data_record_load_stop(int handle, int channel, G2EVENT[] list) { }
		public void on_g2search_g2_receive_scope_list(int handle, int channel, G2SCOPE[] scopes, int type) { }
		public void on_g2search_g2_receive_spot_list(int handle, int channel, G2SPOT[] spots) { }
		public void on_g2search_g2_receive_no_recorded_data(int handle, int channel) { }
		public void on_g2search_g2_receive_db_info(int handle, int channel, ref G2SEARCH_G2_REMOTE_DB di) { }
		public void on_g2search_g2_receive_db_info_external(int handle, int channel, G2SEARCH_EXTERNAL_DISK[] dis) { }
		public void on_g2search_g2_receive_db_selected(int handle, int channel, uint id, G2SEARCH_G2_REMOTE_DB.DB_SELECT_RESULT result) { }
		public void on_g2search_g2_receive_virtual_channelmap(int handle, int channel) { }
		public void on_g2search_g2_require_prepare_rollback(int handle, int channel, bool prepare) { }
		public void on_g2search_g2_probe_session_profile(int handle, int channel, ref G2PROBE_SESSION_PROFILE probe) { }

		public void on_g2search_g2_saver_connected(int handle, int channel)
		{
		}

		public void on_g2search_g2_saver_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason)
		{
			if (_stopRequested)
				return;
			Fail("search_g2 saver disconnected: " + g2foundation.get_string_disconnect_reason(reason));
		}

		public void on_g2search_g2_saver_receive_frame_data(int handle, int channel, ref G2FRAME frame)
		{
		}

		public void on_g2search_g2_saver_receive_notify_out_of_scope(int handle, int channel, G2PLAYER.OUT_OF_SCOPE status)
		{
		}

		public void on_g2search_g2_saver_receive_notify_get_rollback_info(int handle, int channel, ref G2ROLLBACK_INFO rbi)
		{
		}

		public void on_g2search_g2_saver_receive_notify_player_error(int handle, int channel, G2PLAYER.PLAYER_ERROR error)
		{
		}

		public void on_g2search_g2_saver_receive_scope_list(int handle, int channel, G2SCOPE[] scopes, int type)
		{
			// Only the first scope reply on this channel is used. The flag is set before
			// validation, so an empty or invalid reply fails once and is not retried by a later
			// reply.
			if (channel != _channel || _scopeResolved)
				return;

			_scopeResolved = true;
			if (scopes == null || scopes.Length == 0)
			{
				Fail("Device returned no clipcopy scope.");
				return;
			}

			// Only the first scope in the list is used, and any others are ignored.
			var scope = scopes[0];
			if (!scope._begin.valid)
			{
				Fail("Device returned an invalid clipcopy scope.");
				return;
			}

			try
			{
				ulong freeSpace;
				ulong sliceSize;
				// Free space and slice size come from the folder of the full output path, which
				// GetStorageBudget creates if it is missing.
				GetStorageBudget(Path.GetDirectoryName(Path.GetFullPath(_options.OutputPath)), out freeSpace, out sliceSize);
				string playerPath;
				uint playerSize;
				ResolvePlayerPath(out playerPath, out playerSize);
				// The camera list holds just the one camera from the options. playerPath may be
				// empty with size 0 when ResolvePlayerPath finds no file.
				var cameraList = new[] { _options.Camera };

				SetStage("requesting-clipcopy-measure-size");
				if (!_search.request_clipcopy_measure_size(_channel, _channels, ref scope, freeSpace, cameraList, true, sliceSize, true, false, playerPath, playerSize))
					Fail("request_clipcopy_measure_size was rejected.");
				else
				{
					SetStage("requesting-clipcopy-size");
					// The size reply arrives later through the clipcopy_size callback, which
					// either starts polling or opens the output file.
					_search.request_clipcopy_size(_channel);
					_search.request_clipcopy_info(_channel, _channels);
				}
			}
			catch (Exception ex)
			{
				Fail(ex.Message);
			}
		}

		public void on_g2search_g2_saver_receive_no_recorded_data(int handle, int channel)
		{
			Fail("Device reported no recorded data for the requested clipcopy interval.");
		}

		public void on_g2search_g2_saver_receive_clipcopy_size(int handle, int channel, G2CLIPCOPY_STATUS.TYPE status, ref G2CLIPCOPY_SIZE_INFO csi, uint progress)
		{
			if (channel != _channel)
				return;
			// A size reply that comes once the data transfer has begun (the finished measure job
			// and the timer poll both ask again) is not acted on: the open output file marks that.
			if (_clipcopyDownloadComplete || _file != null)
				return;

			_lastActivityUtc = DateTime.UtcNow;
			SetStage("clipcopy-size:" + status);
			_sizeStatus = status;
			_progress = progress;
			// NOT_COMPLETED arms the timer for one tick in 250 ms. The tick asks for the size
			// again, and this repeats until another status arrives.
			if (status == G2CLIPCOPY_STATUS.TYPE.NOT_COMPLETED)
			{
				if (_measureTimer != null)
					_measureTimer.Change(250, Timeout.Infinite);
				return;
			}
			// Only the full and partial copiable statuses go on to the download; every other
			// status fails the probe.
			if (status != G2CLIPCOPY_STATUS.TYPE.FULL_COPIABLE && status != G2CLIPCOPY_STATUS.TYPE.PARTIAL_COPIABLE)
			{
				Fail("Clipcopy size status: " + status);
				return;
			}

			try
			{
				// The output is preallocated to the size of the first entry, or left at length 0
				// when the size info is empty, and _expectedBytes uses the same value.
				PrepareOutputFile(_options.OutputPath, csi.empty() ? 0 : csi._info[0]._size);
				_expectedBytes = csi.empty() ? 0 : csi._info[0]._size;
			}
			catch (Exception ex)
			{
				Fail(ex.Message);
				return;
			}

			SetStage("requesting-clipcopy-data");
			if (!_search.request_clipcopy_data(channel))
				Fail("request_clipcopy_data was rejected.");
		}

		public void on_g2search_g2_saver_receive_clipcopy_data(int handle, int channel, ulong offset, uint size, IntPtr data, uint progress)
		{
			if (channel != _channel)
				return;
			if (_clipcopyDownloadComplete)
				return;

			try
			{
				_lastActivityUtc = DateTime.UtcNow;
				// The buffer grows to the largest chunk seen and never shrinks. For example, a
				// 100,000-byte chunk grows the 65,536-byte buffer to 100,000.
				if (_buffer.Length < size)
					Array.Resize(ref _buffer, (int)size);
				Marshal.Copy(data, _buffer, 0, (int)size);
				// Each chunk is written at its own offset, so chunks land in the right place in
				// the preallocated file whatever order they arrive in.
				_file.Seek((long)offset, SeekOrigin.Begin);
				_file.Write(_buffer, 0, (int)size);
				// This counts the bytes received, which the report prints next to expected-bytes.
				_writtenBytes += size;
				_progress = progress;
			}
			catch (Exception ex)
			{
				Fail(ex.Message);
			}
		}

		public void on_g2search_g2_saver_receive_clipcopy_set_password(int handle, int channel, uint result)
		{
			// Any nonzero result from the password stage is treated as a failure.
			if (result != 0)
				Fail("Clipcopy password stage returned result " + result);
		}

		public void on_g2search_g2_saver_receive_clipcopy_canceled(int handle, int channel, G2CLIPCOPY_ERROR.TYPE error)
		{
			Fail("Clipcopy was canceled: " + error);
		}

		public void on_g2search_g2_saver_receive_clipcopy_job_started(int handle, int channel, G2CLIPCOPY_JOB.TYPE job, uint num, uint total)
		{
			_lastActivityUtc = DateTime.UtcNow;
			SetStage("clipcopy-job-started:" + job);
			_lastJob = string.Format("started:{0}:{1}/{2}", job, num, total);
		}

		public void on_g2search_g2_saver_receive_clipcopy_job_finished(int handle, int channel, G2CLIPCOPY_JOB.TYPE job, uint num, uint total)
		{
			_lastActivityUtc = DateTime.UtcNow;
			SetStage("clipcopy-job-finished:" + job);
			_lastJob = string.Format("finished:{0}:{1}/{2}", job, num, total);
			// After a FORMAT_STORAGE job with a nonzero num, a new output file is opened for that
			// part. For example, with C:\out\clip.mp4 and num 2 the file is C:\out\clip_02.mp4,
			// sized from entry 2, and PrepareOutputFile closes the previous file first.
			if (job == G2CLIPCOPY_JOB.TYPE.FORMAT_STORAGE)
			{
				G2CLIPCOPY_SIZE_INFO info;
				if (_search.get_clipcopy_size_info(channel, out info))
				{
					// num must be a valid index into the size entries, and num 0 keeps the file
					// that the size callback already opened.
					if (num != 0u && num < info._info_len)
					{
						var nextPath = Path.Combine(Path.GetDirectoryName(_options.OutputPath), Path.GetFileNameWithoutExtension(_options.OutputPath) + "_" + num.ToString("00") + Path.GetExtension(_options.OutputPath));
						PrepareOutputFile(nextPath, info._info[num]._size);
					}
				}
			}
			else if (job == G2CLIPCOPY_JOB.TYPE.MEASURE_SIZE)
			{
				// A finished measure job triggers another size request, whose reply goes to the
				// clipcopy_size callback.
				_search.request_clipcopy_size(channel);
			}
			else if (job == G2CLIPCOPY_JOB.TYPE.FINALIZE && num + 1 == total)
			{
				if (_measureTimer != null)
					_measureTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
				CloseFile();
				_clipcopyDownloadComplete = true;
				// Progress is raised to at least 100 for the report, even if the last data
				// callback reported less.
				_progress = Math.Max(_progress, 100u);
				SetStage("completed");
				_completed.Set();
			}
		}

		public void on_g2search_g2_saver_receive_clipcopy_section_begin(int handle, int channel, uint num, uint total)
		{
		}

		public void on_g2search_g2_saver_receive_clipcopy_section_end(int handle, int channel, uint num, uint total)
		{
		}

		/// <summary>
		/// Combines the options, the device details queried right after connecting, and the result
		/// fields into a text report. It adds a hex dump of the output file when that file exists,
		/// and a failure section when an error has been stored.
		/// </summary>
		private string BuildReport()
		{
			var builder = new StringBuilder();
			builder.AppendLine("IDIS search_g2 ClipCopy Probe");
			// Uses local time, while the activity timestamps elsewhere are in UTC.
			builder.AppendLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			builder.AppendLine("Host: " + _options.Host + ":" + _options.Port);
			builder.AppendLine("Camera: " + _options.Camera);
			builder.AppendLine("Range: " + _options.From.ToString("yyyy-MM-ddTHH:mm:ss") + " -> " + _options.To.ToString("yyyy-MM-ddTHH:mm:ss"));
			builder.AppendLine();
			builder.AppendLine("Device");
			builder.AppendLine("  product-name: " + SafeString(_productInfo.name._string));
			builder.AppendLine("  version-sw: " + SafeString(_productInfo.version_sw._string));
			// Casts the raw version numbers to their enum types so that the enum names print.
			builder.AppendLine("  remote-search.version: " + (G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.VERSION)_productInfo.remote_search.version);
			builder.AppendLine("  remote-clipcopy.version: " + (G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY.VERSION)_clipcopyCaps.version);
			builder.AppendLine("  player-exclude: " + _clipcopyCaps.player_exclude);
			builder.AppendLine("  player-exist: " + _clipcopyCaps.player_exist);
			builder.AppendLine("  authority-clip-copy: " + _authority.is_authority(G2RAS_AUTHORITY.TYPE.AUTHORITY_CLIP_COPY));
			if (_haveEnabledChannels)
				builder.AppendLine("  enabled-channels: " + _enabledChannels.to_uint32());
			builder.AppendLine();
			builder.AppendLine("ClipCopy Result");
			builder.AppendLine("  stage: " + _stage);
			builder.AppendLine("  status: " + _sizeStatus);
			builder.AppendLine("  progress: " + _progress);
			builder.AppendLine("  expected-bytes: " + _expectedBytes);
			builder.AppendLine("  written-bytes: " + _writtenBytes);
			builder.AppendLine("  last-job: " + SafeString(_lastJob));
			builder.AppendLine("  output-path: " + _options.OutputPath);
			builder.AppendLine("  last-error: " + SafeString(_lastError));
			builder.AppendLine();
			if (File.Exists(_options.OutputPath))
				AppendArtifactReport(builder, _options.OutputPath);
			if (_failure != null)
			{
				builder.AppendLine("Failure");
				builder.AppendLine("  message: " + _failure.Message);
			}
			return builder.ToString();
		}

		private void GetStorageBudget(string directory, out ulong freeSpace, out ulong sliceSize)
		{
			if (string.IsNullOrWhiteSpace(directory))
				throw new InvalidOperationException("Output directory is missing.");

			Directory.CreateDirectory(directory);
			// uint.MaxValue is the default slice size. It drops to int.MaxValue only on a drive
			// whose format reads FAT.
			sliceSize = uint.MaxValue;

			var root = Path.GetPathRoot(Path.GetFullPath(directory));
			// A path starting with two backslashes is a UNC share. Its free space comes from the
			// library, and the method returns before the FAT check and the 64 GiB cap.
			if (directory.StartsWith("\\\\", StringComparison.Ordinal))
			{
				freeSpace = g2foundation.get_disk_free_space(directory);
				return;
			}

			var drive = new DriveInfo(root);
			freeSpace = (ulong)drive.AvailableFreeSpace;
			if (string.Equals(drive.DriveFormat, "FAT", StringComparison.OrdinalIgnoreCase))
				sliceSize = (uint)int.MaxValue;
			// Caps the reported free space at 64 GiB, so a drive with 200 GiB free is reported as
			// 68,719,476,736 bytes.
			freeSpace = (ulong)Math.Min((long)freeSpace, 64L * 1024 * 1024 * 1024);
		}

		/// <summary>
		/// Gives the entry executable's path and size, with the size capped at uint.MaxValue. Both
		/// stay empty and 0 when there is no entry assembly or its file is not found.
		/// </summary>
		private void ResolvePlayerPath(out string playerPath, out uint playerSize)
		{
			playerPath = string.Empty;
			playerSize = 0;

			var entryAssembly = Assembly.GetEntryAssembly();
			var exePath = entryAssembly?.Location;
			if (File.Exists(exePath))
			{
				var info = new FileInfo(exePath);
				playerPath = exePath;
				playerSize = (uint)Math.Min(info.Length, uint.MaxValue);
			}
		}

		/// <summary>
		/// Closes any open output, deletes an existing file at the path, and creates a new one. The
		/// file is preallocated only when the size is nonzero and fits in a long.
		/// </summary>
		private void PrepareOutputFile(string path, ulong size)
		{
			CloseFile();
			var directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrWhiteSpace(directory))
				Directory.CreateDirectory(directory);
			if (File.Exists(path))
				File.Delete(path);

			_file = File.Create(path);
			if (size > 0 && size <= long.MaxValue)
				_file.SetLength((long)size);
		}

		/// <summary>
		/// Safe to call repeatedly, because the field is cleared after the stream is flushed and
		/// closed.
		/// </summary>
		private void CloseFile()
		{
			if (_file != null)
			{
				_file.Flush();
				_file.Close();
				_file.Dispose();
				_file = null;
			}
		}

		/// <summary>
		/// Polls every 100 ms and returns when the event is set or a failure has been stored,
		/// leaving the caller to check _failure. With a 30 s timeout and no activity for 30 s, it
		/// throws a TimeoutException that names the last stage.
		/// </summary>
		private void WaitFor(ManualResetEvent signal, TimeSpan timeout, string timeoutMessage)
		{
			while (!signal.WaitOne(100))
			{
				if (_failure != null)
					break;
				if (DateTime.UtcNow - _lastActivityUtc >= timeout)
					throw new TimeoutException(timeoutMessage + " Last stage: " + _stage);
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread, and sends a size request only while the session and
		/// channel exist and the download is not complete.
		/// </summary>
		private void OnMeasureTimerTick(object state)
		{
			if (_clipcopyDownloadComplete)
				return;
			if (_search == null || _channel < 0)
				return;
			_search.request_clipcopy_size(_channel);
		}

		/// <summary>
		/// Only the first failure is kept, and later calls do nothing. Setting both events wakes
		/// Run whichever wait it is in, and closing the file flushes whatever has been written so
		/// far.
		/// </summary>
		private void Fail(string message)
		{
			if (_failure != null)
				return;
			_lastError = message;
			_failure = new InvalidOperationException(message + " Last stage: " + _stage);
			_lastActivityUtc = DateTime.UtcNow;
			if (_connected != null)
				_connected.Set();
			if (_completed != null)
				_completed.Set();
			CloseFile();
		}

		/// <summary>
		/// Repeating the current stage is ignored and not logged. A new stage refreshes the
		/// activity time and is printed to the console.
		/// </summary>
		private void SetStage(string stage)
		{
			if (string.Equals(_stage, stage, StringComparison.Ordinal))
				return;
			_stage = stage;
			_lastActivityUtc = DateTime.UtcNow;
			Console.WriteLine("[clipcopy-probe] " + stage);
		}

		private static void AppendArtifactReport(StringBuilder builder, string path)
		{
			var info = new FileInfo(path);
			// Reads at most 64 bytes, and fewer for a shorter file. FileShare.ReadWrite lets the
			// file open even if another handle still has it open for writing.
			var sample = new byte[(int)Math.Min(64L, info.Length)];
			using (var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				file.Read(sample, 0, sample.Length);

			var hex = BitConverter.ToString(sample).Replace("-", " ");
			builder.AppendLine("Artifact Inspection");
			builder.AppendLine("  path: " + path);
			builder.AppendLine("  file-size: " + info.Length);
			builder.AppendLine("  first-bytes-hex: " + hex);
			builder.AppendLine("  first-bytes-ascii: " + ToAscii(sample));
			builder.AppendLine();
		}

		private static string ToAscii(byte[] data)
		{
			var builder = new StringBuilder(data.Length);
			for (var i = 0; i < data.Length; i++)
			{
				var b = data[i];
				// Keeps printable ASCII from 32 to 126 and shows every other byte as a dot, so
				// 0x66 becomes 'f' and 0x00 becomes '.'.
				builder.Append(b >= 32 && b <= 126 ? (char)b : '.');
			}
			return builder.ToString();
		}

		private static string SafeString(string value)
		{
			// Null or empty becomes "(empty)", while other text is trimmed, so a string of only
			// whitespace prints as nothing.
			return string.IsNullOrEmpty(value) ? "(empty)" : value.Trim();
		}

		/// <summary>
		/// The new event starts unset, so a signal left over from an earlier run cannot satisfy
		/// WaitFor.
		/// </summary>
		private static void RecreateEvent(ref ManualResetEvent waitHandle)
		{
			DisposeEvent(ref waitHandle);
			waitHandle = new ManualResetEvent(false);
		}

		private static void DisposeEvent(ref ManualResetEvent waitHandle)
		{
			if (waitHandle != null)
			{
				waitHandle.Dispose();
				waitHandle = null;
			}
		}

		private static string BuildConnectError(G2CONNECT_RES res)
		{
			// A nonzero DVRNS error code is turned into text by the library; otherwise a generic
			// connection message is returned.
			if (res._err_dvrns != 0)
				return g2foundation.get_string_dvrns_error(res._err_dvrns);
			return "Failed to connect to the search_g2 endpoint.";
		}

		private g2search_g2 _search;
		private int _channel = -1;
		private ManualResetEvent _connected;
		private ManualResetEvent _completed;
		private Timer _measureTimer;
		private bool _stopRequested;
		private Exception _failure;
		private ExportCliOptions _options;
		private FileStream _file;
		private byte[] _buffer;
		private G2_PRODUCT_INFO _productInfo;
		private G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY _clipcopyCaps;
		private G2RAS_AUTHORITY _authority;
		private g2channel_set _channels;
		/// <summary>
		/// The name of the current stage, which is added to timeout and failure messages and
		/// printed in the report.
		/// </summary>
		private string _stage;
		/// <summary>
		/// Set by the first scope reply on this channel, so later replies are ignored.
		/// </summary>
		private bool _scopeResolved;
		private uint _progress;
		private ulong _writtenBytes;
		private ulong _expectedBytes;
		private G2CLIPCOPY_STATUS.TYPE _sizeStatus;
		private string _lastJob;
		private string _lastError;
		private g2channel_set _enabledChannels;
		private bool _haveEnabledChannels;
		private DateTime _lastActivityUtc;
		private bool _clipcopyDownloadComplete;
	}
}
