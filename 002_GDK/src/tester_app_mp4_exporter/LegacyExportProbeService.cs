/*
 * Connects to a recording device's search service, checks what it supports, tries a mini-bank read
 * and a playerless clip copy into a file, and returns a plain-text report of every step. Run
 * drives the sequence on the calling thread, while the library reports progress through listener
 * and saver callbacks. Those callbacks fill two summary objects and set one of three
 * ManualResetEvents. WaitFor blocks on those events while pumping the Windows Forms message queue,
 * and Fail records the first error and sets all three events so any wait ends. Run leaves the
 * connection open; Dispose revokes the saver, disconnects and releases the library object and the
 * events.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace tester_app_mp4_exporter
{
    /// <summary>
    /// Implements both the listener and the saver interface so one object receives every callback
    /// for its connection; most callbacks are empty because only connection, clip copy and
    /// mini-bank events feed the report.
    /// </summary>
    internal sealed class LegacyExportProbeService : GDK.g2search_listener, GDK.g2search_listener_saver, IDisposable
    {
        /// <summary>
        /// Channel returned by connect_ras; -1 means no connection yet, and the callbacks below
        /// ignore any other channel once this is set.
        /// </summary>
        private int _channel = -1;
        private GDK.g2search _search;
        /// <summary>
        /// Set by the connected callback or by Fail; Run waits on it right after connect_ras.
        /// </summary>
        private ManualResetEvent _connected;
        /// <summary>
        /// Set by each mini-bank callback; ProbeMiniBank replaces it between the space wait and the
        /// fetch wait.
        /// </summary>
        private ManualResetEvent _miniBankSignal;
        /// <summary>
        /// Set by every step that ends the clip copy chain, whether it succeeded or not, so
        /// ProbePlayerlessClipcopy's wait returns.
        /// </summary>
        private ManualResetEvent _clipcopySignal;
        /// <summary>
        /// Set by Dispose before it disconnects, so the resulting disconnect callback is not
        /// recorded as a failure.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Lets only the first scope answer of a run start a measurement; later scope callbacks are
        /// ignored.
        /// </summary>
        private bool _clipcopyScopeResolved;
        /// <summary>
        /// First error recorded by Fail; Run and the probes rethrow it after each wait.
        /// </summary>
        private Exception _failure;
        private ExportCliOptions _options;
        private FileStream _clipcopyFile;
        /// <summary>
        /// Buffer for copying native clip data into managed memory; Run sets it to 64 KiB and the
        /// data callback only ever grows it.
        /// </summary>
        private byte[] _copyBuffer;
        private MiniBankProbeSummary _miniBank;
        private ClipCopyProbeSummary _clipcopy;
        private GDK.G2_PRODUCT_INFO _productInfo;
        private GDK.G2RAS_AUTHORITY _authority;
        /// <summary>
        /// Name of the current step, appended to timeout and failure messages so they show where
        /// the run stopped.
        /// </summary>
        private string _stage;

        /// <summary>
        /// True only when no failure was recorded and the data callback saw completion with
        /// progress at 100 or more; the mini-bank results do not affect it.
        /// </summary>
        public bool Success => _failure == null && _clipcopy != null && _clipcopy.Completed;

        /// <summary>
        /// The steps run in a fixed order: connect and wait for the connected callback, register as
        /// saver, set the cameras, read device info and support flags, run the two probes, then
        /// build the report. A rejected connect or camera list, a recorded failure or a clip copy
        /// timeout throws; other rejections are only recorded in the report.
        /// </summary>
        public string Run(ExportCliOptions options)
        {
            _options = options;
            _stopRequested = false;
            _clipcopyScopeResolved = false;
            _failure = null;
            _channel = -1;
            _copyBuffer = new byte[64 * 1024];
            _miniBank = new MiniBankProbeSummary();
            _clipcopy = new ClipCopyProbeSummary { OutputPath = options.OutputPath };
            _stage = "initializing";

            // A ManualResetEvent stays set until reset, so fresh unsignaled events keep a signal
            // left from an earlier run from ending a wait at once.
            RecreateEvent(ref _connected);
            RecreateEvent(ref _miniBankSignal);
            RecreateEvent(ref _clipcopySignal);

            _search = new GDK.g2search();
            _search.set_listener(this);
            _search.startup(1);

            var networkInfo = new GDK.G2NETWORK_INFO
            {
                _address = options.Host,
                _user_id = options.User,
                _password = options.Password ?? string.Empty,
            };
            networkInfo.set_port(GDK.G2NETWORK_INFO.PORT_TYPE.SEARCH_PORT, options.Port);

            GDK.G2CONNECT_RES connectRes;
            SetStage("connecting-legacy-search");
            // A negative channel means the connect was rejected, and connectRes holds the error
            // code used for the message.
            _channel = _search.connect_ras(ref networkInfo, out connectRes);
            if (_channel < 0)
            {
                throw new InvalidOperationException(BuildConnectError(connectRes));
            }

            // A disconnect during this wait calls Fail, which also sets _connected, so the wait
            // returns and the stored failure is rethrown below.
            WaitFor(_connected, TimeSpan.FromSeconds(options.TimeoutSeconds), "Timed out while waiting for legacy search connection.");
            if (_failure != null)
            {
                throw _failure;
            }

            // Registers this object for saver callbacks on the channel; the clip copy and
            // mini-bank answers arrive through them.
            _search.set_invoke_saver(_channel, this);
            // Built once from options.Camera and passed through to_uint32 to the camera list and
            // to both probes.
            var activeChannels = new GDK.g2channel_set(options.Camera);
            if (!_search.set_camera_list(_channel, activeChannels.to_uint32()))
            {
                throw new InvalidOperationException("Legacy probe failed to set camera list.");
            }

            _search.get_product_info(_channel, out _productInfo);
            _search.get_authority(_channel, out _authority);
            // MINIBANK_PLAYER decides whether ProbeMiniBank runs at all, and CLIP_EXCLUDE_PLAYER
            // decides whether the scope callback requests the clip structure.
            _miniBank.SupportedPlayer = _search.is_support(_channel, GDK.G2SEARCH_SUPPORT.QUERY.MINIBANK_PLAYER);
            _miniBank.SupportedAudio = _search.is_support(_channel, GDK.G2SEARCH_SUPPORT.QUERY.MINIBANK_AUDIO);
            _clipcopy.SupportedClipPlayer = _search.is_support(_channel, GDK.G2SEARCH_SUPPORT.QUERY.CLIP_PLAYER);
            _clipcopy.SupportedClipStructure = _search.is_support(_channel, GDK.G2SEARCH_SUPPORT.QUERY.CLIP_EXCLUDE_PLAYER);
            _clipcopy.SupportedClipAvailableChannels = _search.is_support(_channel, GDK.G2SEARCH_SUPPORT.QUERY.CLIP_AVAIL_CHANNEL);

            // The mini-bank probe ends its own session before the clip copy probe starts.
            ProbeMiniBank(activeChannels);
            ProbePlayerlessClipcopy(activeChannels);

            var report = BuildReport();
            if (!string.IsNullOrWhiteSpace(options.ReportPath))
            {
                // GetDirectoryName returns an empty string for a bare file name, so for
                // "report.txt" no directory is created and the file goes to the current directory.
                var reportDirectory = Path.GetDirectoryName(options.ReportPath);
                if (!string.IsNullOrWhiteSpace(reportDirectory))
                {
                    Directory.CreateDirectory(reportDirectory);
                }

                File.WriteAllText(options.ReportPath, report, Encoding.UTF8);
            }

            return report;
        }

        /// <summary>
        /// The output file is closed first so what was written is flushed even if disconnecting
        /// fails. Exceptions from revoke and disconnect are swallowed so cleanup and event disposal
        /// still run.
        /// </summary>
        public void Dispose()
        {
            CloseClipcopyFile();

            if (_search != null)
            {
                try
                {
                    // Must be set before the revoke and disconnect calls so the disconnect
                    // callback they may cause returns without calling Fail.
                    _stopRequested = true;
                    if (_channel >= 0)
                    {
                        _search.set_revoke_saver(_channel);
                    }

                    if (_channel >= 0 && _search.is_disconnectable(_channel))
                    {
                        _search.disconnect(_channel);
                    }
                }
                catch
                {
                }

                _search.cleanup();
                _search = null;
            }

            DisposeEvent(ref _connected);
            DisposeEvent(ref _miniBankSignal);
            DisposeEvent(ref _clipcopySignal);
        }

        public void on_g2search_saver_connected(int handle, int channel)
        {
            // A connection for any other channel is not ours and is dropped immediately. Before
            // connect_ras has returned the channel is not known yet, and the connection is ours.
            if (_channel >= 0 && channel != _channel)
            {
                _search.disconnect(channel);
                return;
            }

            SetStage("connected-legacy-search");
            _connected.Set();
        }

        /// <summary>
        /// Any disconnect not started by Dispose becomes the run's failure and, through Fail, ends
        /// every pending wait.
        /// </summary>
        public void on_g2search_saver_disconnected(int handle, int channel, GDK.G2DISCONNECT_REASON.TYPE reason)
        {
            if (_stopRequested)
            {
                return;
            }

            Fail("Legacy search disconnected: " + GDK.g2foundation.get_string_disconnect_reason(reason));
        }

        /// <summary>
        /// Forwarded so connects through either interface pass the same channel check.
        /// </summary>
        public void on_g2search_connected(int handle, int channel)
        {
            on_g2search_saver_connected(handle, channel);
        }

        public void on_g2search_disconnected(int handle, int channel, GDK.G2DISCONNECT_REASON.TYPE reason)
        {
            on_g2search_saver_disconnected(handle, channel, reason);
        }

        #region Required search listener stubs

        public void on_g2search_receive_recorded_date(int handle, int channel, GDK.G2TIME[] dates) { }
        public void on_g2search_receive_recorded_time_hour(int handle, int channel, bool[][] hour, uint segcount) { }
        public void on_g2search_receive_recorded_time_minute(int handle, int channel, System.Collections.Generic.List<byte[]> minute) { }
        public void on_g2search_receive_recorded_rechour_minute(int handle, int channel, GDK.G2RECORD_TIME_INFO[] rti) { }
        public void on_g2search_receive_frame_data(int handle, int channel, ref GDK.G2FRAME frame) { }
        public void on_g2search_receive_no_frame(int handle, int channel) { }
        public void on_g2search_receive_no_recorded_data(int handle, int channel) { }
        public void on_g2search_receive_no_recorded_data_from_search_target(int handle, int channel, GDK.G2SEARCH_TARGET.TYPE target) { }
        public void on_g2search_receive_find_idr_event_time(int handle, int channel, GDK.G2TIME time) { }
        public void on_g2search_receive_notify_play_speed_changed(int handle, int channel, int speed) { }
        public void on_g2search_receive_notify_play_stop_post(int handle, int channel, GDK.G2SEARCH_DRIVE.MODE mode) { }
        public void on_g2search_receive_notify_end_of_play(int handle, int channel) { }
        public void on_g2search_receive_notify_segment_changed(int handle, int channel, int segment) { }
        public void on_g2search_receive_notify_search_mode_changed(int handle, int channel, GDK.G2SEARCH_MODE.TYPE mode) { }
        public void on_g2search_receive_notify_command_end(int handle, int channel, int command) { }
        public void on_g2search_receive_query_result_event(int handle, int channel, GDK.G2SEARCH_LOG_INFO[] info) { }
        public void on_g2search_receive_query_result_text_in(int handle, int channel, GDK.G2TEXT_IN[] data) { }
        public void on_g2search_receive_recorded_date_scope(int handle, int channel, GDK.G2SCOPE[] scopes) { }
        public void on_g2search_receive_segment_spot(int handle, int channel, GDK.G2SPOT[] spots) { }
        public void on_g2search_receive_error(int handle, int channel) { }
        public void on_g2search_receive_text_in(int handle, int channel, ref GDK.G2TEXT_IN_ELEMENT data) { }
        public void on_g2search_receive_external_tango_info(int handle, int channel, GDK.G2SEARCH_EXTERNAL_DISK[] info) { }
        public void on_g2search_receive_gps_data_start(int handle, int channel) { }
        public void on_g2search_receive_gps_data(int handle, int channel, ref GDK.G2TEXT_IN data) { }
        public void on_g2search_receive_gps_data_list(int handle, int channel, GDK.G2TEXT_IN[] data) { }
        public void on_g2search_receive_gps_data_end(int handle, int channel) { }
        public void on_g2search_receive_gps_data_end_count(int handle, int channel, int total) { }
        public void on_g2search_receive_gps_data_export_cancel_result(int handle, int channel, int result) { }
        public void on_g2search_receive_gps_data_measure_result(int handle, int channel, int count, sbyte done) { }
        public void on_g2search_require_prepare_playback(int handle, int channel, int command, GDK.G2SPOT spot) { }
        public bool on_g2search_require_prepare_load_event_image(int handle, int channel, int selected, bool last) { return true; }
        public bool on_g2search_require_prepare_reload(int handle, int channel) { return true; }
        public void on_g2search_probe_session_profile(int handle, int channel, ref GDK.G2PROBE_SESSION_PROFILE probe) { }

        #endregion

        #region Required saver stubs

        public void on_g2search_saver_receive_recorded_date(int handle, int channel, GDK.G2TIME[] dates) { }
        public void on_g2search_saver_receive_frame_data(int handle, int channel, ref GDK.G2FRAME frame) { }
        public void on_g2search_saver_receive_no_frame(int handle, int channel) { }
        public void on_g2search_saver_receive_no_recorded_data(int handle, int channel) { }
        public void on_g2search_saver_receive_notify_play_speed_changed(int handle, int channel, int speed) { }
        public void on_g2search_saver_receive_notify_play_stop_spot(int handle, int channel, GDK.G2SEARCH_DRIVE.MODE mode) { }
        public void on_g2search_saver_receive_notify_end_of_play(int handle, int channel) { }
        public void on_g2search_saver_receive_notify_command_end(int handle, int channel, int command) { }

        #endregion

        /// <summary>
        /// First step of the clip copy chain, answering request_clipcopy_scope. Only the first
        /// scope returned is used. Each branch that stops the chain records LastError and sets
        /// _clipcopySignal; the branch that continues leaves the signal unset and waits for the
        /// measure callback.
        /// </summary>
        public void on_g2search_saver_receive_clipcopy_scope(int handle, int channel, GDK.G2SCOPE[] scopes)
        {
            if (channel != _channel || _clipcopyScopeResolved)
            {
                return;
            }

            _clipcopyScopeResolved = true;
            if (scopes == null || scopes.Length == 0)
            {
                _clipcopy.LastError = "Device returned no clipcopy scope for the requested range.";
                _clipcopySignal.Set();
                return;
            }

            var scope = scopes[0];
            if (!scope._begin.valid)
            {
                _clipcopy.LastError = "Device returned an invalid clipcopy scope.";
                _clipcopySignal.Set();
                return;
            }

            // The structure request is only sent when supported, and its result is only recorded;
            // a rejection does not stop the chain.
            if (_clipcopy.SupportedClipStructure)
            {
                _clipcopy.StructureAccepted = _search.request_clipcopy_structure(_channel, 1, true, true);
            }

            // int.MaxValue is passed as the size limit to measure against.
            _clipcopy.MeasureAccepted = _search.request_clipcopy_measure_size(_channel, scope, (ulong)int.MaxValue, false);
            if (!_clipcopy.MeasureAccepted)
            {
                _clipcopy.LastError = "request_clipcopy_measure_size was rejected.";
                _clipcopySignal.Set();
            }
        }

        /// <summary>
        /// Second step: the measurement is done, so the copy size is requested; a rejection ends
        /// the wait.
        /// </summary>
        public void on_g2search_saver_receive_clipcopy_measure_size(int handle, int channel)
        {
            if (channel != _channel)
            {
                return;
            }

            _clipcopy.SizeRequested = _search.request_clipcopy_size(channel);
            if (!_clipcopy.SizeRequested)
            {
                _clipcopy.LastError = "request_clipcopy_size was rejected.";
                _clipcopySignal.Set();
            }
        }

        /// <summary>
        /// Third step. ExpectedSize takes the size argument when info is empty, otherwise the size
        /// of info's first entry. Only FULL_COPIABLE and PARTIAL_COPIABLE continue; any other
        /// status ends the chain with the status name in LastError.
        /// </summary>
        public void on_g2search_saver_receive_clipcopy_size(int handle, int channel, GDK.G2CLIPCOPY_STATUS.TYPE status, ulong size, GDK.G2TIME begin, GDK.G2TIME end, ref GDK.G2CLIPCOPY_SIZE_INFO info)
        {
            if (channel != _channel)
            {
                return;
            }

            _clipcopy.Status = status;
            _clipcopy.ExpectedSize = info.empty() ? size : info._info[0]._size;
            _clipcopy.Begin = begin;
            _clipcopy.End = end;

            if (status != GDK.G2CLIPCOPY_STATUS.TYPE.FULL_COPIABLE && status != GDK.G2CLIPCOPY_STATUS.TYPE.PARTIAL_COPIABLE)
            {
                _clipcopy.LastError = "Clipcopy size status: " + status;
                _clipcopySignal.Set();
                return;
            }

            try
            {
                // The output file is created and sized before the copy starts because the data
                // callback writes each chunk at its own offset.
                PrepareClipcopyOutput(_clipcopy.OutputPath, _clipcopy.ExpectedSize);
            }
            catch (Exception ex)
            {
                _clipcopy.LastError = ex.Message;
                _clipcopySignal.Set();
                return;
            }

            // start=true asks for the first chunk; each later chunk is asked for with start=false
            // from the data callback.
            _clipcopy.CopyStarted = _search.request_clipcopy(channel, true);
            if (!_clipcopy.CopyStarted)
            {
                _clipcopy.LastError = "request_clipcopy(start=true) was rejected.";
                _clipcopySignal.Set();
            }
        }

        /// <summary>
        /// Called once per chunk: the bytes are copied from native memory into _copyBuffer, written
        /// at the given offset, counted, and the next chunk is requested, until completed is true.
        /// Example: chunks of 65536 and then 100000 bytes grow the buffer once to 100000 and leave
        /// WrittenBytes at 165536.
        /// </summary>
        public void on_g2search_saver_receive_clipcopy_data(int handle, int channel, int offset, int size, IntPtr data, int progress, bool completed)
        {
            if (channel != _channel)
            {
                return;
            }

            try
            {
                if (_copyBuffer.Length < size)
                {
                    Array.Resize(ref _copyBuffer, size);
                }

                Marshal.Copy(data, _copyBuffer, 0, size);
                _clipcopyFile.Seek(offset, SeekOrigin.Begin);
                _clipcopyFile.Write(_copyBuffer, 0, size);
                _clipcopy.WrittenBytes += (ulong)size;
                _clipcopy.Progress = progress;
            }
            catch (Exception ex)
            {
                _clipcopy.LastError = ex.Message;
                _clipcopySignal.Set();
                return;
            }

            // A completed chunk counts as success only at progress 100 or more; completed at 87
            // records "Clipcopy completed early with progress 87" unless an error text is already
            // present.
            if (completed)
            {
                _clipcopy.Completed = progress >= 100;
                if (!_clipcopy.Completed && string.IsNullOrEmpty(_clipcopy.LastError))
                {
                    _clipcopy.LastError = "Clipcopy completed early with progress " + progress;
                }

                // Closing flushes the file before the signal wakes Run, so the report inspects the
                // data written so far.
                CloseClipcopyFile();
                _clipcopySignal.Set();
                return;
            }

            if (!_search.request_clipcopy(channel, false))
            {
                _clipcopy.LastError = "request_clipcopy(start=false) was rejected.";
                _clipcopySignal.Set();
            }
        }

        public void on_g2search_saver_receive_clipcopy_set_password(int handle, int channel) { }
        public void on_g2search_saver_receive_clipcopy_enable_channels(int handle, int channel, uint cameras) { }

        /// <summary>
        /// A cancel ends the wait and shows in the report as canceled, without setting LastError.
        /// </summary>
        public void on_g2search_saver_receive_clipcopy_canceled(int handle, int channel)
        {
            if (channel != _channel)
            {
                return;
            }

            _clipcopy.Canceled = true;
            _clipcopySignal.Set();
        }

        /// <summary>
        /// Job progress is kept only as text for the report, for example "started:" then the job
        /// name and "2/5".
        /// </summary>
        public void on_g2search_saver_receive_clipcopy_job_started(int handle, int channel, GDK.G2CLIPCOPY_JOB.TYPE job, uint num, uint total)
        {
            if (channel != _channel)
            {
                return;
            }

            _clipcopy.LastJob = $"started:{job}:{num}/{total}";
        }

        public void on_g2search_saver_receive_clipcopy_job_finished(int handle, int channel, GDK.G2CLIPCOPY_JOB.TYPE job, uint num, uint total)
        {
            if (channel != _channel)
            {
                return;
            }

            _clipcopy.LastJob = $"finished:{job}:{num}/{total}";
        }

        public void on_g2search_saver_receive_clipcopy_section_begin(int handle, int channel, uint num, uint total) { }
        public void on_g2search_saver_receive_clipcopy_section_end(int handle, int channel, uint num, uint total) { }

        /// <summary>
        /// Answer to request_mini_bank_space; StartTime and StartMsec are later reused as the start
        /// point of the fetch.
        /// </summary>
        public void on_g2search_saver_receive_bank_space(int handle, int channel, int image_index_num, int audio_index_num, GDK.G2TIME start, int start_msec, ulong image_size, ulong audio_size)
        {
            if (channel != _channel)
            {
                return;
            }

            _miniBank.SpaceReceived = true;
            _miniBank.ImageIndexNumber = image_index_num;
            _miniBank.AudioIndexNumber = audio_index_num;
            _miniBank.StartTime = start;
            _miniBank.StartMsec = start_msec;
            _miniBank.ImageSize = image_size;
            _miniBank.AudioSize = audio_size;
            _miniBankSignal.Set();
        }

        /// <summary>
        /// The image pointer is not read; only the number of image callbacks is counted.
        /// </summary>
        public void on_g2search_saver_receive_bank_image(int handle, int channel, IntPtr data)
        {
            if (channel != _channel)
            {
                return;
            }

            _miniBank.ImageCallbackCount++;
            _miniBankSignal.Set();
        }

        public void on_g2search_saver_receive_bank_audio(int handle, int channel, IntPtr data)
        {
            if (channel != _channel)
            {
                return;
            }

            _miniBank.AudioCallbackCount++;
            _miniBankSignal.Set();
        }

        /// <summary>
        /// Signals the wait just like a received image, so a device with no image still ends the
        /// fetch wait early.
        /// </summary>
        public void on_g2search_saver_receive_bank_no_image(int handle, int channel)
        {
            if (channel != _channel)
            {
                return;
            }

            _miniBank.NoImageCallback = true;
            _miniBankSignal.Set();
        }

        public void on_g2search_saver_receive_bank_no_audio(int handle, int channel)
        {
            if (channel != _channel)
            {
                return;
            }

            _miniBank.NoAudioCallback = true;
            _miniBankSignal.Set();
        }

        /// <summary>
        /// Opens a mini-bank session, asks for the space over From to To, waits for the answer,
        /// fetches once if there are images, and ends the session. It returns without a session
        /// when the player is unsupported or the begin request is rejected, and ends the session at
        /// once if the space request is rejected.
        /// </summary>
        private void ProbeMiniBank(GDK.g2channel_set channels)
        {
            SetStage("probing-minibank");
            if (!_miniBank.SupportedPlayer)
            {
                return;
            }

            _miniBank.BeginAccepted = _search.request_mini_bank_begin(_channel);
            if (!_miniBank.BeginAccepted)
            {
                return;
            }

            _miniBank.SpaceAccepted = _search.request_mini_bank_space(
                _channel,
                _options.From,
                _options.To,
                channels.to_uint32(),
                _miniBank.SupportedAudio);

            if (!_miniBank.SpaceAccepted)
            {
                _search.request_mini_bank_end(_channel);
                return;
            }

            // Capped at 20 seconds so a device that never answers cannot use up the whole
            // configured timeout, for example 60 becomes 20. A null message makes a timeout end
            // the wait quietly, so the session is still ended below; the report shows no space.
            WaitFor(_miniBankSignal, TimeSpan.FromSeconds(Math.Min(_options.TimeoutSeconds, 20)), null);
            if (_failure != null)
            {
                throw _failure;
            }

            // The fetch is only tried when the device reported at least one image index in the
            // space answer.
            if (_miniBank.SpaceReceived && _miniBank.ImageIndexNumber > 0)
            {
                // The event is still set from the space answer; a fresh one makes the next wait
                // last until a fetch callback or the 5-second limit.
                RecreateEvent(ref _miniBankSignal);
                _miniBank.FetchAccepted = _search.request_mini_bank(_channel, 6, _miniBank.StartTime, _miniBank.StartMsec);
                if (_miniBank.FetchAccepted)
                {
                    // With a null message, five seconds without an answer end the wait quietly and
                    // the report shows zero callbacks.
                    WaitFor(_miniBankSignal, TimeSpan.FromSeconds(5), null);
                    if (_failure != null)
                    {
                        throw _failure;
                    }
                }
            }

            // Reached on every path that got past the begin request without a thrown failure, so
            // the session is ended before the clip copy starts.
            _search.request_mini_bank_end(_channel);
        }

        /// <summary>
        /// Creates the output directory, sends the scope request and waits for the callback chain
        /// to set _clipcopySignal. Unlike the mini-bank probe, a timeout here throws.
        /// </summary>
        private void ProbePlayerlessClipcopy(GDK.g2channel_set channels)
        {
            SetStage("probing-playerless-clipcopy");
            var directory = Path.GetDirectoryName(_clipcopy.OutputPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            _clipcopy.ScopeAccepted = _search.request_clipcopy_scope(_channel, _options.From, _options.To, channels.to_uint32());
            if (!_clipcopy.ScopeAccepted)
            {
                _clipcopy.LastError = "request_clipcopy_scope was rejected.";
                return;
            }

            // The whole chain, every data chunk included, must finish within this one timeout;
            // with 60 seconds the copy must be done 60 seconds after the scope request.
            WaitFor(_clipcopySignal, TimeSpan.FromSeconds(_options.TimeoutSeconds), "Timed out while waiting for playerless clipcopy.");
            if (_failure != null)
            {
                throw _failure;
            }
        }

        /// <summary>
        /// Sections are headed lines followed by two-space indented key: value lines. The artifact
        /// section appears only when the output file exists, and the failure section only when a
        /// failure was recorded.
        /// </summary>
        private string BuildReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("IDIS Legacy Search Probe");
            sb.AppendLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine($"Host: {_options.Host}:{_options.Port}");
            sb.AppendLine($"Camera: {_options.Camera}");
            sb.AppendLine($"Range: {_options.From:yyyy-MM-ddTHH:mm:ss} -> {_options.To:yyyy-MM-ddTHH:mm:ss}");
            sb.AppendLine();
            sb.AppendLine("Device");
            sb.AppendLine($"  product-name: {SafeString(_productInfo.name._string)}");
            sb.AppendLine($"  version-sw: {SafeString(_productInfo.version_sw._string)}");
            // The numeric capability fields are cast to their enum types so their names print
            // instead of raw numbers.
            sb.AppendLine($"  remote-search.version: {(GDK.G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.VERSION)_productInfo.remote_search.version}");
            sb.AppendLine($"  remote-search.rec-info-type: {(GDK.G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.REC_INFO_TYPE)_productInfo.remote_search.rec_info_type}");
            sb.AppendLine($"  remote-clipcopy.version: {(GDK.G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY.VERSION)_productInfo.remote_clip_copy.version}");
            sb.AppendLine($"  remote-clipcopy.player-exclude: {_productInfo.remote_clip_copy.player_exclude}");
            sb.AppendLine($"  authority-clip-copy: {_authority.is_authority(GDK.G2RAS_AUTHORITY.TYPE.AUTHORITY_CLIP_COPY)}");
            sb.AppendLine();
            sb.AppendLine("MiniBank Probe");
            sb.AppendLine($"  support.player: {_miniBank.SupportedPlayer}");
            sb.AppendLine($"  support.audio: {_miniBank.SupportedAudio}");
            sb.AppendLine($"  begin.accepted: {_miniBank.BeginAccepted}");
            sb.AppendLine($"  space.accepted: {_miniBank.SpaceAccepted}");
            sb.AppendLine($"  space.received: {_miniBank.SpaceReceived}");
            sb.AppendLine($"  image-index-number: {_miniBank.ImageIndexNumber}");
            sb.AppendLine($"  audio-index-number: {_miniBank.AudioIndexNumber}");
            sb.AppendLine($"  image-size: {_miniBank.ImageSize}");
            sb.AppendLine($"  audio-size: {_miniBank.AudioSize}");
            if (_miniBank.StartTime.valid)
            {
                // Milliseconds are padded to three digits, so StartMsec 7 prints as ".007".
                sb.AppendLine($"  start-time: {_miniBank.StartTime.to_string_date_time()}.{_miniBank.StartMsec:000}");
            }
            sb.AppendLine($"  fetch.accepted: {_miniBank.FetchAccepted}");
            sb.AppendLine($"  image-callbacks: {_miniBank.ImageCallbackCount}");
            sb.AppendLine($"  audio-callbacks: {_miniBank.AudioCallbackCount}");
            sb.AppendLine($"  no-image-callback: {_miniBank.NoImageCallback}");
            sb.AppendLine($"  no-audio-callback: {_miniBank.NoAudioCallback}");
            sb.AppendLine();
            sb.AppendLine("Playerless ClipCopy Probe");
            sb.AppendLine($"  support.clip-player: {_clipcopy.SupportedClipPlayer}");
            sb.AppendLine($"  support.clip-structure: {_clipcopy.SupportedClipStructure}");
            sb.AppendLine($"  support.available-channels: {_clipcopy.SupportedClipAvailableChannels}");
            sb.AppendLine($"  scope.accepted: {_clipcopy.ScopeAccepted}");
            sb.AppendLine($"  structure.accepted: {_clipcopy.StructureAccepted}");
            sb.AppendLine($"  measure.accepted: {_clipcopy.MeasureAccepted}");
            sb.AppendLine($"  size.requested: {_clipcopy.SizeRequested}");
            sb.AppendLine($"  copy.started: {_clipcopy.CopyStarted}");
            sb.AppendLine($"  completed: {_clipcopy.Completed}");
            sb.AppendLine($"  canceled: {_clipcopy.Canceled}");
            sb.AppendLine($"  status: {_clipcopy.Status}");
            sb.AppendLine($"  progress: {_clipcopy.Progress}");
            sb.AppendLine($"  expected-size: {_clipcopy.ExpectedSize}");
            sb.AppendLine($"  written-bytes: {_clipcopy.WrittenBytes}");
            sb.AppendLine($"  last-job: {SafeString(_clipcopy.LastJob)}");
            sb.AppendLine($"  output-path: {SafeString(_clipcopy.OutputPath)}");
            if (_clipcopy.Begin.valid)
            {
                sb.AppendLine($"  clip-begin: {_clipcopy.Begin.to_string_date_time()}");
            }
            if (_clipcopy.End.valid)
            {
                sb.AppendLine($"  clip-end: {_clipcopy.End.to_string_date_time()}");
            }
            sb.AppendLine($"  last-error: {SafeString(_clipcopy.LastError)}");
            sb.AppendLine();

            if (File.Exists(_clipcopy.OutputPath))
            {
                AppendArtifactReport(sb, _clipcopy.OutputPath);
            }

            if (_failure != null)
            {
                sb.AppendLine("Failure");
                sb.AppendLine($"  message: {_failure.Message}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads at most the first 64 bytes; a 10-byte file yields all 10. FileShare.ReadWrite lets
        /// the file open even while another handle has it open for writing.
        /// </summary>
        private static void AppendArtifactReport(StringBuilder builder, string path)
        {
            var info = new FileInfo(path);
            var bytes = new byte[Math.Min(64, (int)info.Length)];
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Read(bytes, 0, bytes.Length);
            }

            builder.AppendLine("Artifact Inspection");
            builder.AppendLine($"  path: {path}");
            builder.AppendLine($"  file-size: {info.Length}");
            // BitConverter joins bytes with dashes; replacing them gives two-digit hex values
            // separated by spaces.
            builder.AppendLine($"  first-bytes-hex: {BitConverter.ToString(bytes).Replace("-", " ")}");
            builder.AppendLine($"  first-bytes-ascii: {ToAscii(bytes)}");
            builder.AppendLine();
        }

        /// <summary>
        /// Keeps printable ASCII from 32 to 126 and turns every other byte into '.', so the result
        /// has one character per input byte.
        /// </summary>
        private static string ToAscii(byte[] data)
        {
            var sb = new StringBuilder(data.Length);
            for (var i = 0; i < data.Length; i++)
            {
                var c = data[i];
                sb.Append(c >= 32 && c <= 126 ? (char)c : '.');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Closes any earlier file and deletes an existing file at the path before creating a new
        /// one. The file is pre-sized to the expected length only when that is above zero and fits
        /// in a long; otherwise it starts empty and grows as chunks are written.
        /// </summary>
        private void PrepareClipcopyOutput(string path, ulong size)
        {
            CloseClipcopyFile();
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            _clipcopyFile = File.Create(path);
            if (size > 0 && size <= long.MaxValue)
            {
                _clipcopyFile.SetLength((long)size);
            }
        }

        /// <summary>
        /// Nulling the field after closing makes repeated calls, from the data callback and from
        /// Dispose, do nothing.
        /// </summary>
        private void CloseClipcopyFile()
        {
            if (_clipcopyFile != null)
            {
                _clipcopyFile.Flush();
                _clipcopyFile.Close();
                _clipcopyFile.Dispose();
                _clipcopyFile = null;
            }
        }

        /// <summary>
        /// Polls the event every 100 ms and pumps the message queue between polls, so 30 seconds is
        /// about 300 polls. It returns once the event is set, and also once a failure is recorded,
        /// leaving the rethrow to the caller. At the deadline it throws a TimeoutException naming
        /// the stage, or returns quietly when the message is null or empty.
        /// </summary>
        private void WaitFor(ManualResetEvent signal, TimeSpan timeout, string timeoutMessage)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (!signal.WaitOne(100))
            {
                Application.DoEvents();
                if (_failure != null)
                {
                    break;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    if (string.IsNullOrEmpty(timeoutMessage))
                    {
                        break;
                    }
                    throw new TimeoutException(timeoutMessage + " Last stage: " + _stage);
                }
            }
        }

        /// <summary>
        /// Only the first failure is kept and later calls return at once. All three events are set,
        /// with null checks because Dispose may already have released them, so whichever wait is
        /// running ends.
        /// </summary>
        private void Fail(string message)
        {
            if (_failure != null)
            {
                return;
            }
            _failure = new InvalidOperationException(message + " Last stage: " + _stage);
            _connected?.Set();
            _miniBankSignal?.Set();
            _clipcopySignal?.Set();
        }

        /// <summary>
        /// Prints only when the stage changes, so the connected callback arriving twice logs one
        /// line.
        /// </summary>
        private void SetStage(string stage)
        {
            if (string.Equals(_stage, stage, StringComparison.Ordinal))
            {
                return;
            }

            _stage = stage;
            Console.WriteLine("[legacy-probe] " + stage);
        }

        /// <summary>
        /// Replaces the event with a new unsignaled one, disposing the old one first.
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

        /// <summary>
        /// Null or empty text prints as "(empty)"; other text is trimmed of surrounding whitespace.
        /// </summary>
        private static string SafeString(string value)
        {
            return string.IsNullOrEmpty(value) ? "(empty)" : value.Trim();
        }

        /// <summary>
        /// A nonzero error code is turned into text by the library; zero gives a generic message.
        /// </summary>
        private static string BuildConnectError(GDK.G2CONNECT_RES res)
        {
            if (res._err_dvrns != 0)
            {
                return GDK.g2foundation.get_string_dvrns_error(res._err_dvrns);
            }

            return "Failed to connect to the legacy search endpoint.";
        }

        /// <summary>
        /// Filled by ProbeMiniBank and the bank callbacks and read only by BuildReport; all fields
        /// start as false or zero for each run.
        /// </summary>
        private sealed class MiniBankProbeSummary
        {
            public bool SupportedPlayer;
            public bool SupportedAudio;
            public bool BeginAccepted;
            public bool SpaceAccepted;
            public bool SpaceReceived;
            public bool FetchAccepted;
            public int ImageIndexNumber;
            public int AudioIndexNumber;
            public GDK.G2TIME StartTime;
            public int StartMsec;
            public ulong ImageSize;
            public ulong AudioSize;
            public int ImageCallbackCount;
            public int AudioCallbackCount;
            public bool NoImageCallback;
            public bool NoAudioCallback;
        }

        /// <summary>
        /// Filled by Run, ProbePlayerlessClipcopy and the clip copy callbacks and read by
        /// BuildReport and Success; LastError holds the text written by the most recent step that
        /// recorded an error.
        /// </summary>
        private sealed class ClipCopyProbeSummary
        {
            public bool SupportedClipPlayer;
            public bool SupportedClipStructure;
            public bool SupportedClipAvailableChannels;
            public bool ScopeAccepted;
            public bool StructureAccepted;
            public bool MeasureAccepted;
            public bool SizeRequested;
            public bool CopyStarted;
            public bool Completed;
            public bool Canceled;
            public int Progress;
            public ulong ExpectedSize;
            public ulong WrittenBytes;
            public GDK.G2CLIPCOPY_STATUS.TYPE Status;
            public GDK.G2TIME Begin;
            public GDK.G2TIME End;
            public string OutputPath;
            public string LastJob;
            public string LastError;
        }
    }
}
