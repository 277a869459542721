/*
 * Runs a three-stage clipcopy export: download the container to a .ccf file beside the MP4 target,
 * parse and inspect it, then unwrap it to either an MP4 or a JPEG sequence. The stages must run in
 * this order because parsing and unwrapping both read the .ccf written by the download. A text
 * report grows in a StringBuilder as each stage finishes, and each normal return writes it to an
 * aggregate report file and also returns it. Success is true only when unwrap reports success and
 * the expected output actually exists on disk.
 */
using System;
using System.IO;
using System.Text;

namespace tester_app_mp4_exporter
{
    internal sealed class ClipCopyToMp4V2Service
    {
        public bool Success { get; private set; }

        public string Run(ExportCliOptions options)
        {
            // The report paths and the container path are derived from the full MP4 output path.
            string mp4OutputPath = Path.GetFullPath(options.OutputPath);

            // With no report path given, the aggregate report sits beside the MP4, so
            // C:\out\clip.mp4 gives C:\out\clip.v2.txt.
            string reportPath = string.IsNullOrWhiteSpace(options.ReportPath)
                ? Path.ChangeExtension(mp4OutputPath, ".v2.txt")
                : Path.GetFullPath(options.ReportPath);

            // Per-stage reports reuse the aggregate name without its extension, so
            // C:\out\clip.v2.txt yields C:\out\clip.v2.clipcopy.txt, with matching .inspect.txt
            // and .unwrap.txt files.
            string clipcopyReportPath = ChangeReportSuffix(reportPath, ".clipcopy.txt");
            string inspectReportPath = ChangeReportSuffix(reportPath, ".inspect.txt");
            string unwrapReportPath = ChangeReportSuffix(reportPath, ".unwrap.txt");
            string ccfPath = Path.ChangeExtension(mp4OutputPath, ".ccf");

            // Each stage gets its own copy, so setting Mode, paths or ReportPath here leaves the
            // caller's options untouched. The download copy writes to the .ccf rather than the
            // MP4.
            ExportCliOptions clipcopyOptions = CloneOptions(options);
            clipcopyOptions.Mode = ProbeMode.ClipCopyProbe;
            clipcopyOptions.OutputPath = ccfPath;
            clipcopyOptions.ReportPath = clipcopyReportPath;

            ExportCliOptions inspectOptions = CloneOptions(options);
            inspectOptions.Mode = ProbeMode.InspectClipCopy;
            inspectOptions.InputPath = ccfPath;
            inspectOptions.ReportPath = inspectReportPath;

            ExportCliOptions unwrapOptions = CloneOptions(options);
            unwrapOptions.Mode = ProbeMode.UnwrapClipCopy;
            unwrapOptions.InputPath = ccfPath;
            unwrapOptions.OutputPath = mp4OutputPath;
            unwrapOptions.ReportPath = unwrapReportPath;

            StringBuilder report = new StringBuilder();
            report.AppendLine("ClipCopy To MP4 V2");
            report.AppendLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            report.AppendLine("Mode: parser-first");
            report.AppendLine("Download artifact: " + ccfPath);
            report.AppendLine("Inspect report: " + inspectReportPath);
            report.AppendLine("Unwrap report: " + unwrapReportPath);
            report.AppendLine();

            // Unlike ClipCopyToMp4Service, a download failure here is not retried and an exception
            // is not caught; it propagates to the caller.
            using (G2ClipCopyProbeService downloadService = new G2ClipCopyProbeService())
            {
                string clipcopyReport = downloadService.Run(clipcopyOptions);
                // A failed download ends the run before parsing, since the .ccf may be absent or
                // incomplete. The full probe report is kept in the aggregate for diagnosis.
                if (!downloadService.Success)
                {
                    Success = false;
                    report.AppendLine("ClipCopy Stage");
                    report.AppendLine(clipcopyReport);
                    report.AppendLine();
                    report.AppendLine("Result");
                    report.AppendLine("  success: False");
                    report.AppendLine("  reason: clipcopy download failed");
                    WriteAggregateReport(reportPath, report.ToString());
                    return report.ToString();
                }

                report.AppendLine("ClipCopy Stage");
                report.AppendLine(clipcopyReport.Trim());
                report.AppendLine();
            }

            // Parsing runs after the download service has been disposed. The parsed fields fill
            // the Inspect Stage, and Valid decides whether unwrap runs at all.
            G2FDbHeaderParser formalParser = new G2FDbHeaderParser();
            G2FDbContainerInfo parsed = formalParser.Parse(ccfPath);
            // The inspection text is held until the end, where it is appended, trimmed, as the
            // Inspection Summary.
            string inspectText = new G2FDbInspectionService().Run(ccfPath, inspectReportPath);

            report.AppendLine("Inspect Stage");
            report.AppendLine("  parser-valid: " + parsed.Valid);
            report.AppendLine("  video-codec-family: " + parsed.VideoCodecFamily);
            report.AppendLine("  parser-path: " + Safe(parsed.ParserPathUsed));
            report.AppendLine("  video-start-marker: " + Safe(parsed.VideoStartMarkerType));
            report.AppendLine("  camera: " + Safe(parsed.CameraName));
            report.AppendLine("  product: " + Safe(parsed.ProductName));
            report.AppendLine("  display-name: " + Safe(parsed.ExportDisplayName));
            report.AppendLine("  gop-count: " + parsed.GopCount);
            report.AppendLine("  aud-count: " + parsed.AudCount);
            report.AppendLine("  first-video-offset: " + FormatOffset(parsed.FirstVideoOffset));
            report.AppendLine("  video-data-end: " + FormatOffset(parsed.VideoDataEnd));
            report.AppendLine();

            // An invalid parse stops here, so neither unwrap nor ffmpeg is run and Success stays
            // false; the parser's message is recorded for diagnosis.
            if (!parsed.Valid)
            {
                Success = false;
                report.AppendLine("Result");
                report.AppendLine("  success: False");
                report.AppendLine("  reason: parser-first V2 rejected artifact because G2FDb parse was not valid");
                report.AppendLine("  parse-message: " + Safe(parsed.ParseMessage));
                WriteAggregateReport(reportPath, report.ToString());
                return report.ToString();
            }

            ClipCopyUnwrapResult unwrapResult;
            var unwrapService = new ClipCopyUnwrapService();
            // JPEG output builds a request object for RunJpeg, and every other output format goes
            // to the MP4 unwrap call.
            if (options.OutputFormat == ExportOutputFormat.JpegSequence)
            {
                string videoFilter = options.JpegVideoFilter;
                bool useFilterComplex = options.JpegUseFilterComplex;
                string mapLabel = options.JpegMapLabel;
                string overlayChain = options.JpegOverlayDrawtextChain;
                string overlayImagePath = null;
                float overlayImageLoopFramerate = 0f;
                // A non-empty overlay filter graph overrides the plain filter settings. It becomes
                // the filter, forces filter_complex on, switches to the overlay map label, drops
                // the drawtext chain, and passes the overlay image and its loop framerate. Without
                // it, the image stays null and the framerate stays 0.
                if (!string.IsNullOrEmpty(options.JpegOverlayFilterComplexGraph))
                {
                    videoFilter = options.JpegOverlayFilterComplexGraph;
                    useFilterComplex = true;
                    mapLabel = options.JpegOverlayMapLabel;
                    overlayChain = null;
                    overlayImagePath = options.JpegOverlayImagePath;
                    overlayImageLoopFramerate = options.JpegOverlayImageLoopFramerate;
                }

                // DeviceId falls back to an empty string, and NvrLabel falls back to the host when
                // no label is set. A From or To equal to DateTime.MinValue is passed as null to
                // mean no requested bound, and EXIF writing is always enabled here.
                ClipCopyUnwrapService.JpegExportRequest jpegRequest = new ClipCopyUnwrapService.JpegExportRequest
                {
                    InputPath = ccfPath,
                    JpegOutputDirectory = options.JpegOutputDirectory,
                    HevcOutputPath = options.HevcOutputPath,
                    ReportPath = unwrapReportPath,
                    FfmpegPath = options.FfmpegPath,
                    FfprobePath = options.FfprobePath,
                    Quality = options.JpegQuality,
                    VideoFilter = videoFilter,
                    UseFilterComplex = useFilterComplex,
                    MapLabel = mapLabel,
                    OverlayImagePath = overlayImagePath,
                    OverlayImageLoopFramerate = overlayImageLoopFramerate,
                    DeviceId = options.OverlayDeviceId ?? string.Empty,
                    ClipStartUtc = options.ClipStartUtcForMetadata,
                    AppVersionLabel = options.ApplicationVersionLabel,
                    WriteExif = true,
                    OverlayDrawtextChain = overlayChain,
                    NvrLabel = !string.IsNullOrWhiteSpace(options.NvrLabelForReport) ? options.NvrLabelForReport : options.Host,
                    RequestedFromLocal = options.From == DateTime.MinValue ? (DateTime?)null : options.From,
                    RequestedToLocal = options.To == DateTime.MinValue ? (DateTime?)null : options.To
                };
                unwrapResult = unwrapService.RunJpeg(jpegRequest);
            }
            else
            {
                // This passes the resolved full MP4 path rather than the raw option, so the
                // existence check below and the report refer to the same file.
                unwrapResult = unwrapService.Run(
                    ccfPath,
                    mp4OutputPath,
                    options.HevcOutputPath,
                    unwrapReportPath,
                    options.FfmpegPath,
                    options.VideoMode);
            }

            report.AppendLine("Unwrap Stage");
            report.AppendLine("  success: " + unwrapResult.Success);
            report.AppendLine("  used-formal-parser: " + unwrapResult.UsedFormalParser);
            report.AppendLine("  requested-video-mode: " + unwrapResult.RequestedVideoMode);
            report.AppendLine("  applied-video-mode: " + unwrapResult.AppliedVideoMode);
            report.AppendLine("  selected-nal-units: " + unwrapResult.SelectedNalUnitCount);
            report.AppendLine("  normalized-nal-units: " + unwrapResult.NormalizedNalUnitCount);
            report.AppendLine("  rejected-nal-units: " + unwrapResult.RejectedNalUnitCount);
            report.AppendLine("  hevc-bytes-written: " + unwrapResult.HevcBytesWritten);
            report.AppendLine("  ffmpeg-exit-code: " + unwrapResult.FfmpegExitCode);
            report.AppendLine("  parsed-camera: " + Safe(unwrapResult.ParsedCameraName));
            report.AppendLine("  parsed-product: " + Safe(unwrapResult.ParsedProductName));
            report.AppendLine("  parsed-display-name: " + Safe(unwrapResult.ParsedDisplayName));
            // JPEG-only counters are reported only in JPEG mode, and a frame count with no value
            // prints as (none).
            if (options.OutputFormat == ExportOutputFormat.JpegSequence)
            {
                report.AppendLine("  jpeg-validation-passed: " + unwrapResult.JpegValidationPassed);
                report.AppendLine("  jpeg-actual-count: " + unwrapResult.ActualJpegFileCount);
                report.AppendLine("  ffmpeg-reported-frames: " +
                                  (unwrapResult.FfmpegReportedFrameCount.HasValue
                                      ? unwrapResult.FfmpegReportedFrameCount.Value.ToString()
                                      : "(none)"));
                report.AppendLine("  ffmpeg-frame-line-parsed: " + unwrapResult.FfmpegFrameLineParsed);
                report.AppendLine("  exif-processed: " + unwrapResult.ExifProcessedCount);
                report.AppendLine("  exif-failed: " + unwrapResult.ExifFailedCount);
            }
            report.AppendLine();
            report.AppendLine("  output-format: " + options.OutputFormat);

            report.AppendLine("Result");
            bool unpackArtifactsOk;
            // Unwrap's own Success is not taken alone; the output is also checked on disk. JPEG
            // output needs validation passed, an existing directory and at least one counted file,
            // while MP4 output needs an existing file longer than zero bytes.
            if (options.OutputFormat == ExportOutputFormat.JpegSequence)
                unpackArtifactsOk = unwrapResult.JpegValidationPassed
                    && Directory.Exists(options.JpegOutputDirectory)
                    && unwrapResult.ActualJpegFileCount > 0;
            else
                unpackArtifactsOk = File.Exists(mp4OutputPath) && new FileInfo(mp4OutputPath).Length > 0L;

            Success = unwrapResult.Success && unpackArtifactsOk;
            report.AppendLine("  success: " + Success);
            // The failure note separates unwrap itself failing from unwrap succeeding while the
            // output is missing or empty.
            if (!Success && unwrapResult.Success && !unpackArtifactsOk)
            {
                report.AppendLine(options.OutputFormat == ExportOutputFormat.JpegSequence
                    ? "  failure-note: unwrap reported success but JPEG output validation failed or directory empty"
                    : "  failure-note: unwrap reported success but MP4 missing or empty");
            }
            else if (!Success && !unwrapResult.Success)
                report.AppendLine("  failure-note: unwrap reported failure");
            report.AppendLine("  mp4-path: " + mp4OutputPath);
            report.AppendLine("  hevc-path: " + unwrapResult.HevcOutputPath);
            report.AppendLine("  message: " + Safe(unwrapResult.Message));
            report.AppendLine();
            report.AppendLine("Artifacts");
            report.AppendLine("  aggregate-report: " + reportPath);
            report.AppendLine("  clipcopy-report: " + clipcopyReportPath);
            report.AppendLine("  inspect-report: " + inspectReportPath);
            report.AppendLine("  unwrap-report: " + unwrapReportPath);
            report.AppendLine();
            report.AppendLine("Inspection Summary");
            report.AppendLine(inspectText.Trim());

            string result = report.ToString();
            // The same string is written to disk and returned, so the caller's text matches the
            // aggregate report file.
            WriteAggregateReport(reportPath, result);
            return result;
        }

        /// <summary>
        /// Copies each listed option into a new instance. Any option not named here comes back at
        /// its default in the stage copies.
        /// </summary>
        private static ExportCliOptions CloneOptions(ExportCliOptions source)
        {
            return new ExportCliOptions
            {
                Mode = source.Mode,
                Host = source.Host,
                Port = source.Port,
                User = source.User,
                Password = source.Password,
                Camera = source.Camera,
                From = source.From,
                To = source.To,
                OutputPath = source.OutputPath,
                InputPath = source.InputPath,
                HevcOutputPath = source.HevcOutputPath,
                VideoMode = source.VideoMode,
                PortUnity = source.PortUnity,
                TimeoutSeconds = source.TimeoutSeconds,
                ReportPath = source.ReportPath,
                OutputFormat = source.OutputFormat,
                JpegOutputDirectory = source.JpegOutputDirectory,
                JpegQuality = source.JpegQuality,
                JpegFpsHint = source.JpegFpsHint,
                JpegReportPath = source.JpegReportPath,
                JpegSinglePassOverlays = source.JpegSinglePassOverlays,
                OverlayDeviceId = source.OverlayDeviceId,
                ClipStartUtcForMetadata = source.ClipStartUtcForMetadata,
                ApplicationVersionLabel = source.ApplicationVersionLabel,
                FfprobePath = source.FfprobePath,
                JpegVideoFilter = source.JpegVideoFilter,
                JpegUseFilterComplex = source.JpegUseFilterComplex,
                JpegMapLabel = source.JpegMapLabel,
                JpegOverlayDrawtextChain = source.JpegOverlayDrawtextChain,
                JpegOverlayImagePath = source.JpegOverlayImagePath,
                JpegOverlayFilterComplexGraph = source.JpegOverlayFilterComplexGraph,
                JpegOverlayMapLabel = source.JpegOverlayMapLabel,
                JpegOverlayImageLoopFramerate = source.JpegOverlayImageLoopFramerate,
                NvrLabelForReport = source.NvrLabelForReport,
                FfmpegPath = source.FfmpegPath,
                DesktopGdkPath = source.DesktopGdkPath,
                IosFrameworkPath = source.IosFrameworkPath,
                AndroidNativeLibraryPath = source.AndroidNativeLibraryPath,
            };
        }

        /// <summary>
        /// Only the last extension is removed before the suffix is added. A path with no directory
        /// part gives an empty dir, so the result is relative to the current directory.
        /// </summary>
        private static string ChangeReportSuffix(string aggregateReportPath, string suffix)
        {
            string dir = Path.GetDirectoryName(aggregateReportPath) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(aggregateReportPath);
            return Path.Combine(dir, name + suffix);
        }

        /// <summary>
        /// The path is resolved to a full path first so that GetDirectoryName yields a directory to
        /// create. CreateDirectory does nothing when the directory already exists, and an existing
        /// report file is overwritten.
        /// </summary>
        private static void WriteAggregateReport(string path, string content)
        {
            string fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, content, Encoding.UTF8);
        }

        /// <summary>
        /// Negative offsets print as (unknown). Others print as at least six uppercase hex digits,
        /// so 4096 gives 0x001000 and 0x1234567 keeps all seven digits.
        /// </summary>
        private static string FormatOffset(int offset)
        {
            if (offset < 0) return "(unknown)";
            return "0x" + offset.ToString("X6");
        }

        /// <summary>
        /// Null, empty or whitespace-only values print as (empty) so report fields are never blank,
        /// and other values are trimmed.
        /// </summary>
        private static string Safe(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return "(empty)";
        }
    }
}
