/*
 * Scans native binaries on disk for fixed ASCII strings and appends a plain-text report to a
 * caller-supplied StringBuilder. AppendReport checks three paths from the options in a set order,
 * giving the desktop path one needle list and both mobile paths the other. For each file,
 * AppendBinarySection reads the whole file into memory and runs a byte search per needle, printing
 * either the first offset found or "no". A blank or nonexistent path yields a "missing" section
 * instead of an exception.
 */
using System.IO;
using System.Text;

namespace tester_app_mp4_exporter
{
    internal static class NativeBinarySymbolProbe
    {
        /// <summary>
        /// Several needles appear in both lists, so the same string can be reported in more than
        /// one section.
        /// </summary>
        private static readonly string[] DesktopNeedles =
        {
            "clipcopy",
            "G2RemoteSearchFileTransferRequest",
            "request_file_transfer",
            "requestFileTransfer",
            "export_configuration",
            "WindowExportData",
            "MobileExportData"
        };

        private static readonly string[] MobileNeedles =
        {
            "G2RemoteSearchFileTransferRequest",
            "request_file_transfer",
            "requestFileTransfer",
            "FileTransferChunkData",
            "onReceiveResponseFileTransferInfo",
            "onReceiveResponseFileTransfer",
            "export_configuration",
            "ExportConfiguration",
            "WindowExportData",
            "MobileExportData",
            "GetWindowExportDevicesMessage"
        };

        public static void AppendReport(StringBuilder builder, ExportCliOptions options)
        {
            AppendBinarySection(builder, "Desktop GDK binary", options.DesktopGdkPath, DesktopNeedles);
            AppendBinarySection(builder, "iOS R2 framework binary", options.IosFrameworkPath, MobileNeedles);
            AppendBinarySection(builder, "Android R2 native library", options.AndroidNativeLibraryPath, MobileNeedles);
        }

        private static void AppendBinarySection(StringBuilder builder, string title, string path, string[] needles)
        {
            builder.AppendLine(title);
            builder.AppendLine("  path: " + path);
            // A blank path or a file that does not exist ends the section early with a blank
            // separator line, so the report keeps its layout either way.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                builder.AppendLine("  status: missing");
                builder.AppendLine();
                return;
            }

            // The whole file is loaded at once, so memory use grows with the size of the binary.
            byte[] data = File.ReadAllBytes(path);
            builder.AppendLine("  size: " + data.Length.ToString("N0"));

            for (int i = 0; i < needles.Length; i++)
            {
                string needle = needles[i];
                // The match is exact and case-sensitive on the ASCII bytes, and only the first
                // occurrence is reported.
                int offset = IndexOf(data, Encoding.ASCII.GetBytes(needle));
                if (offset >= 0)
                {
                    builder.AppendLine(string.Format("  {0}: yes (offset {1})", needle, offset));
                }
                else
                {
                    builder.AppendLine(string.Format("  {0}: no", needle));
                }
            }

            builder.AppendLine();
        }

        private static int IndexOf(byte[] data, byte[] pattern)
        {
            // Empty data, an empty pattern or a pattern longer than the data all return -1 before
            // any scanning.
            if (data == null || pattern == null || data.Length == 0 || pattern.Length == 0 || pattern.Length > data.Length)
            {
                return -1;
            }

            // Tries each start position in turn; for example, 10 bytes of data and a 3-byte
            // pattern give starts 0 to 7, and each start stops at its first mismatching byte.
            for (int i = 0; i <= data.Length - pattern.Length; i++)
            {
                bool matched = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (data[i + j] != pattern[j])
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
