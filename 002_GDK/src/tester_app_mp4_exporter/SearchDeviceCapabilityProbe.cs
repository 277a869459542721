/*
 * Opens one search connection to a device and reads its capability and authority data into a
 * summary. Probe resets state, starts the search library with this object as listener, and calls
 * connect_ras, which returns a channel at once. It then waits until a callback sets the event: the
 * connected callback marks success, and the disconnected callback records a failure that Probe
 * rethrows. Once connected, five getters fill the summary, each with its own success flag. Dispose
 * sets the stop flag before disconnecting, so the resulting disconnect callback records no
 * failure.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using GDK;

namespace tester_app_mp4_exporter
{
    internal sealed class SearchDeviceCapabilityProbe : g2search_g2_listener, IDisposable
    {
        private g2search_g2 _search;
        /// <summary>
        /// Set by either the connected or the disconnected callback; WaitForConnected polls it, and
        /// _failure tells the two cases apart.
        /// </summary>
        private ManualResetEvent _connected;
        private Exception _failure;
        /// <summary>
        /// Set only by Dispose, so a disconnect it causes is not reported as a failure.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// -1 means connect_ras has not returned a channel yet, which the connected callback
        /// checks.
        /// </summary>
        private int _channel = -1;

        public SearchDeviceProbeSummary Probe(ExportCliOptions options)
        {
            _failure = null;
            _stopRequested = false;
            _channel = -1;
            // Any event from an earlier call is disposed and replaced with an unsignaled one.
            _connected?.Dispose();
            _connected = new ManualResetEvent(false);
            _search = new g2search_g2();
            _search.set_listener(this);
            _search.startup(1);

            G2NETWORK_INFO connectInfo = new G2NETWORK_INFO();
            connectInfo._address = options.Host;
            connectInfo._user_id = options.User;
            // A null password is sent as an empty string.
            connectInfo._password = options.Password ?? string.Empty;
            connectInfo.set_port(G2NETWORK_INFO.PORT_TYPE.SEARCH_PORT, options.Port);

            Console.WriteLine("[route-probe] connecting");
            G2CONNECT_RES connectResult;
            // A negative channel means the connect call failed, and the error text is built from
            // connectResult.
            _channel = _search.connect_ras(ref connectInfo, options.PortUnity, out connectResult);
            if (_channel < 0)
            {
                throw new InvalidOperationException(BuildConnectError(connectResult));
            }

            // Throws TimeoutException if neither callback fires within the configured number of
            // seconds.
            WaitForConnected(TimeSpan.FromSeconds(options.TimeoutSeconds));
            // The disconnected callback may have stored a failure and set the event; rethrowing it
            // here skips all capability queries.
            if (_failure != null)
            {
                throw _failure;
            }

            SearchDeviceProbeSummary summary = new SearchDeviceProbeSummary();
            summary.Host = options.Host;
            summary.Port = options.Port;
            // Each getter returns whether its data was available; on false the report prints an
            // "unavailable" line instead of the out value.
            summary.HasServerNetworkInfo = _search.get_server_network_info(_channel, out summary.ServerNetworkInfo);
            summary.HasProductInfo = _search.get_product_info(_channel, out summary.ProductInfo);
            summary.HasRemoteSearchCaps = _search.get_remote_search_caps(_channel, out summary.RemoteSearchCaps);
            summary.HasRemoteClipCopyCaps = _search.get_remote_clipcopy_caps(_channel, out summary.RemoteClipCopyCaps);
            summary.HasAuthority = _search.get_authority(_channel, out summary.Authority);
            return summary;
        }

        /// <summary>
        /// Exceptions from the disconnect step are swallowed so cleanup still runs, and fields are
        /// set to null so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_search != null)
            {
                try
                {
                    _stopRequested = true;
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

            if (_connected != null)
            {
                _connected.Dispose();
                _connected = null;
            }
        }

        public void on_g2search_g2_connected(int handle, int channel)
        {
            // Connections on any channel other than the one this probe opened are closed at once.
            // Before connect_ras has returned the channel is not known yet, and the connection is
            // the probe's own.
            if (_channel >= 0 && channel != _channel)
            {
                _search.disconnect(channel);
                return;
            }

            Console.WriteLine("[route-probe] connected");
            // Setting the event releases WaitForConnected with _failure still null.
            _connected.Set();
        }

        /// <summary>
        /// Any disconnect outside Dispose ends the probe as a failure that carries the library's
        /// text for the reason.
        /// </summary>
        public void on_g2search_g2_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason)
        {
            if (_stopRequested)
            {
                return;
            }

            _failure = new InvalidOperationException("Disconnected during route probe: " + g2foundation.get_string_disconnect_reason(reason));
            // Setting the event ends the wait at once, so Probe throws this failure instead of a
            // timeout.
            _connected.Set();
        }

        /// <summary>
        /// These remaining listener callbacks do nothing, since the probe neither plays back nor
        /// loads any records.
        /// </summary>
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

        /// <summary>
        /// Waits in 100 ms slices and processes pending Windows messages on this thread between
        /// them; because the deadline is checked after each slice, even a zero timeout waits one
        /// slice.
        /// </summary>
        private void WaitForConnected(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (!_connected.WaitOne(100))
            {
                Application.DoEvents();
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Timed out while waiting for route probe connection.");
                }
            }
        }

        private static string BuildConnectError(G2CONNECT_RES res)
        {
            // A nonzero dvrns error code gives the library's text for it; otherwise a generic
            // message is used.
            if (res._err_dvrns != 0)
            {
                return g2foundation.get_string_dvrns_error(res._err_dvrns);
            }

            return "Failed to connect to the search_g2 endpoint.";
        }
    }
}
