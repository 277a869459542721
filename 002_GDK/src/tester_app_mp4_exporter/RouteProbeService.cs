/*
 * Builds a plain-text diagnostic report and returns it. A header with the local timestamp comes
 * first, then SearchDeviceCapabilityProbe connects to the device named in the options and its
 * summary is formatted, and finally NativeBinarySymbolProbe appends its binary string scan. The
 * probe is disposed before the binary scan starts, so the device connection is closed by then.
 * When a report path is set, the same text is also written to that file.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using GDK;

namespace tester_app_mp4_exporter
{
    internal sealed class RouteProbeService
    {
        public string Run(ExportCliOptions options)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TALDETEC Route Probe");
            // The timestamp uses local time with no zone marker.
            sb.AppendLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();

            // The using block disconnects and cleans up even when Probe throws; that exception
            // then leaves Run, so no report text is returned or written.
            using (SearchDeviceCapabilityProbe probe = new SearchDeviceCapabilityProbe())
            {
                SearchDeviceProbeSummary summary = probe.Probe(options);
                AppendDeviceReport(sb, summary);
            }

            NativeBinarySymbolProbe.AppendReport(sb, options);

            // The file is written only for a non-blank path; a missing parent folder is created
            // first and an existing file is overwritten.
            if (!string.IsNullOrWhiteSpace(options.ReportPath))
            {
                string parent = Path.GetDirectoryName(options.ReportPath);
                if (!string.IsNullOrWhiteSpace(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // Encoding.UTF8 here makes File.WriteAllText put a byte order mark at the start of
                // the file.
                File.WriteAllText(options.ReportPath, sb.ToString(), Encoding.UTF8);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints five blocks in a fixed order, each filled only when its Has flag from the probe
        /// is true and otherwise reduced to one "unavailable" line.
        /// </summary>
        private static void AppendDeviceReport(StringBuilder builder, SearchDeviceProbeSummary summary)
        {
            builder.AppendLine("Device capability probe");
            builder.AppendLine("  host: " + summary.Host);
            builder.AppendLine("  port: " + summary.Port);

            if (summary.HasServerNetworkInfo)
            {
                builder.AppendLine("  ssl-state: " + summary.ServerNetworkInfo.SSL_state);
                builder.AppendLine("  search-port: " + summary.ServerNetworkInfo.get_port(G2SERVER_NETWORK_INFO.PORT_TYPE.SEARCH_PORT));
                builder.AppendLine("  watch-port: " + summary.ServerNetworkInfo.get_port(G2SERVER_NETWORK_INFO.PORT_TYPE.WATCH_PORT));
                builder.AppendLine("  admin-port: " + summary.ServerNetworkInfo.get_port(G2SERVER_NETWORK_INFO.PORT_TYPE.MIN_PORT_INDEX));
                builder.AppendLine("  web-port: " + summary.ServerNetworkInfo.get_port(G2SERVER_NETWORK_INFO.PORT_TYPE.WEB_PORT));
                builder.AppendLine("  rtsp-port: " + summary.ServerNetworkInfo.get_port(G2SERVER_NETWORK_INFO.PORT_TYPE.RTSP_PORT));
            }
            else
            {
                builder.AppendLine("  server-network-info: unavailable");
            }

            if (summary.HasProductInfo)
            {
                G2_PRODUCT_INFO info = summary.ProductInfo;
                builder.AppendLine("  product-name: " + SafeString(info.name._string));
                // Numeric fields are cast to their enum types so the report shows names; a value
                // with no matching member prints as its number.
                builder.AppendLine("  product-type: " + (G2_PRODUCT_INFO.TYPE)info.type);
                builder.AppendLine("  version-hw: " + SafeString(info.version_hw._string));
                builder.AppendLine("  version-sw: " + SafeString(info.version_sw._string));
                builder.AppendLine("  version-build: " + SafeString(info.version_build._string));
                builder.AppendLine("  is-nvr: " + info.is_NVR);
                builder.AppendLine("  is-search-version-g2: " + info.is_search_version_G2);
                builder.AppendLine("  is-port-unity: " + info.is_port_unity);
            }
            else
            {
                builder.AppendLine("  product-info: unavailable");
            }

            if (summary.HasRemoteSearchCaps)
            {
                G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH caps = summary.RemoteSearchCaps;
                // The version, tick type and record-info type are cast to nested enums the same
                // way, while the remaining fields print as stored.
                builder.AppendLine("  remote-search.version: " + (G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.VERSION)caps.version);
                builder.AppendLine("  remote-search.tick-type: " + (G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.TICK_TYPE)caps.tick_type);
                builder.AppendLine("  remote-search.rec-info-type: " + (G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH.REC_INFO_TYPE)caps.rec_info_type);
                builder.AppendLine("  remote-search.stream-count: " + caps.stream_count);
                builder.AppendLine("  remote-search.base-channel: " + caps.base_channel);
                builder.AppendLine("  remote-search.archive: " + caps.archive);
                builder.AppendLine("  remote-search.external: " + caps.external);
                builder.AppendLine("  remote-search.audio-play: " + caps.audio_play);
            }
            else
            {
                builder.AppendLine("  remote-search-caps: unavailable");
            }

            if (summary.HasRemoteClipCopyCaps)
            {
                G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY copyCaps = summary.RemoteClipCopyCaps;
                builder.AppendLine("  remote-clipcopy.version: " + (G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY.VERSION)copyCaps.version);
                builder.AppendLine("  remote-clipcopy.password-save: " + copyCaps.password_save);
                builder.AppendLine("  remote-clipcopy.password-encrypt: " + copyCaps.password_encrypt);
                builder.AppendLine("  remote-clipcopy.available-channels: " + copyCaps.available_channels);
                builder.AppendLine("  remote-clipcopy.player-exclude: " + copyCaps.player_exclude);
                builder.AppendLine("  remote-clipcopy.player-exist: " + copyCaps.player_exist);
                builder.AppendLine("  remote-clipcopy.partial-clip: " + copyCaps.partial_clip);
                // The include lines ask contains_data about single data kinds rather than printing
                // a raw field.
                builder.AppendLine("  remote-clipcopy.include-text-in: " + copyCaps.contains_data(G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY.INCLUDE_DATA.TEXT_IN));
                builder.AppendLine("  remote-clipcopy.include-gps: " + copyCaps.contains_data(G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY.INCLUDE_DATA.GPS));
                builder.AppendLine("  remote-clipcopy.slice-large-file: " + (G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY.SLICE_LARGE_FILE)copyCaps.support_slice_large_file);
            }
            else
            {
                builder.AppendLine("  remote-clipcopy-caps: unavailable");
            }

            if (summary.HasAuthority)
            {
                // Each authority line asks is_authority about one authority type.
                builder.AppendLine("  authority-level: " + summary.Authority.level);
                builder.AppendLine("  authority-search: " + summary.Authority.is_authority(G2RAS_AUTHORITY.TYPE.AUTHORITY_SEARCH));
                builder.AppendLine("  authority-clip-copy: " + summary.Authority.is_authority(G2RAS_AUTHORITY.TYPE.AUTHORITY_CLIP_COPY));
                builder.AppendLine("  authority-setup-export: " + summary.Authority.is_authority(G2RAS_AUTHORITY.TYPE.AUTHORITY_SETUP_EXPORT));
            }
            else
            {
                builder.AppendLine("  authority: unavailable");
            }

            builder.AppendLine();
        }

        /// <summary>
        /// Null or whitespace-only text becomes "(empty)"; other text is trimmed, so "  ABC  "
        /// prints as "ABC".
        /// </summary>
        private static string SafeString(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(empty)" : value.Trim();
        }
    }
}
