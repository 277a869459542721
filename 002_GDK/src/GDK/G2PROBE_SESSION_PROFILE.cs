/*
 * Holds measured figures for one probe session and formats them as a single status line, adding
 * the SSL and FEN parts only when their raw values say they are set.
 */
namespace GDK
{
    public struct G2PROBE_SESSION_PROFILE
    {
        public int _channel;
        public int _ssl_state;
        public int _fen_connection;
        public float _ips;
        public int _bps;
        public int _bps_audio;
        public override string ToString()
        {
            string ssl = "";
            if (_ssl_state >= 0)
                ssl += $"SSL: {ssl_state}";
            if (_fen_connection > 0)
                ssl += ssl.Length == 0 ? $"FEN: {fen_connection}" : $" / FEN: {fen_connection}";
            if (ssl.Length != 0)
                ssl = ssl.Replace('_', ' ');
            // Above 1000 the value is scaled to Mbps with two decimals (2500 gives 2.50 Mbps);
            // otherwise it is padded to three digits (64 gives 064 Kbps).
            string bps = _bps > 1000 ? $"bps: {_bps / 1000f:F2} Mbps" : $"bps: {_bps:D3} Kbps";
            if (_bps_audio > 0)
                bps += $" (audio {_bps_audio:D2} Kbps)";
            return (ssl.Length != 0 ? ssl + " / " : "") + $"channel: {_channel} / ips: {_ips:00.0} / {bps}";
        }
        public G2SSL_STATE.TYPE ssl_state { get { return (G2SSL_STATE.TYPE)_ssl_state; } }
        public G2FEN_CONNECTION.TYPE fen_connection { get { return (G2FEN_CONNECTION.TYPE)_fen_connection; } }
    }
}
