using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace tester_app_mp4_exporter
{
    /// <summary>
    /// Writes jpeg.txt into the JPEG folder: a plain "Label: value" report of what the export
    /// produced. MP4 Manager reads it back and rewrites the "File pattern:" line when it zips the
    /// frames, so that line's text and spacing are fixed.
    /// </summary>
    internal sealed class JpegExportReportWriter
    {
        private const string ReportFileName = "jpeg.txt";
        private const int LabelWidth = 21;

        internal sealed class Request
        {
            public string JpegDirectory;
            public string CameraName;
            public string ProductName;
            public string DisplayName;
            public string DeviceId;
            public string NvrLabel;
            public DateTime? ClipStartLocal;
            public DateTime? RequestedFromLocal;
            public DateTime? RequestedToLocal;
            public float FrameRate;
            public int FrameCount;
            public long TotalBytes;
            public JpegQualityPreset Quality;
            public string SoftwareLabel;
            public bool OverlayWatermarkActive;
            public bool OverlayTimecodeActive;
            public int ExifProcessedCount;
            public int ExifFailedCount;
            public bool FrameCountValidationPassed;
            public int? FfmpegReportedFrames;
            public G2VideoCodecFamily DetectedCodec;
        }

        /// <summary>
        /// Returns the path of the written jpeg.txt.
        /// </summary>
        public string Write(Request request)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("JPEG export report");
            AppendLine(sb, "Created:", FormatTime(DateTime.Now));
            sb.AppendLine();

            AppendLine(sb, "Source:", request.DisplayName);
            AppendLine(sb, "Product:", request.ProductName);
            AppendLine(sb, "NVR:", request.NvrLabel);
            AppendLine(sb, "Device ID:", request.DeviceId);
            AppendLine(sb, "Camera:", request.CameraName);
            AppendLine(sb, "Requested from:", request.RequestedFromLocal.HasValue ? FormatTime(request.RequestedFromLocal.Value) : null);
            AppendLine(sb, "Requested to:", request.RequestedToLocal.HasValue ? FormatTime(request.RequestedToLocal.Value) : null);
            AppendLine(sb, "Clip start:", request.ClipStartLocal.HasValue ? FormatTime(request.ClipStartLocal.Value) : null);
            AppendLine(sb, "Codec:", request.DetectedCodec.ToString());
            sb.AppendLine();

            double seconds = request.FrameRate > 0 ? request.FrameCount / (double)request.FrameRate : 0.0;
            AppendLine(sb, "Frame rate:", request.FrameRate.ToString("0.##", CultureInfo.InvariantCulture) + " fps");
            AppendLine(sb, "Frame count:", request.FrameCount.ToString(CultureInfo.InvariantCulture));
            AppendLine(sb, "Duration:", seconds.ToString("0.###", CultureInfo.InvariantCulture) + " s");
            AppendLine(sb, "JPEG quality:", request.Quality.ToString() + " (ffmpeg -q:v " + request.Quality.ToFfmpegQv().ToString(CultureInfo.InvariantCulture) + ")");
            AppendLine(sb, "Total size:", request.TotalBytes.ToString(CultureInfo.InvariantCulture) + " bytes");
            // MP4 Manager replaces this one line by two lines, each with its line break; the blank
            // line that follows stays.
            AppendLine(sb, "File pattern:", "frame_00000001.jpg");
            sb.AppendLine();

            AppendLine(sb, "ffmpeg frames:", request.FfmpegReportedFrames.HasValue ? request.FfmpegReportedFrames.Value.ToString(CultureInfo.InvariantCulture) : null);
            AppendLine(sb, "Frame count check:", request.FrameCountValidationPassed ? "PASSED" : "FAILED");
            AppendLine(sb, "EXIF:", string.Format(CultureInfo.InvariantCulture, "{0} written, {1} failed", request.ExifProcessedCount, request.ExifFailedCount));
            AppendLine(sb, "Overlay watermark:", request.OverlayWatermarkActive ? "yes" : "no");
            AppendLine(sb, "Overlay timecode:", request.OverlayTimecodeActive ? "yes" : "no");
            AppendLine(sb, "Software:", request.SoftwareLabel);

            string reportPath = Path.Combine(request.JpegDirectory, ReportFileName);
            // UTF-8 without a BOM, as MP4 Manager writes it back.
            File.WriteAllText(reportPath, sb.ToString(), new UTF8Encoding(false));
            return reportPath;
        }

        /// <summary>
        /// The label is padded to a fixed width so the values line up; an empty value prints as
        /// "(none)".
        /// </summary>
        private static void AppendLine(StringBuilder sb, string label, string value)
        {
            sb.AppendLine(label.PadRight(LabelWidth) + (string.IsNullOrWhiteSpace(value) ? "(none)" : value));
        }

        private static string FormatTime(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
