/*
 * Turns a recorded clip container into either an MP4 file or a numbered JPEG sequence. It first
 * cuts a raw H.264 or HEVC Annex-B elementary stream out of the container, then runs an external
 * ffmpeg on that stream, and for JPEG frame counting possibly ffprobe. Run and RunJpeg check their
 * inputs and then share TryExtractElementaryStream. That method trusts G2FDbHeaderParser when its
 * result is usable and otherwise falls back to a byte-pattern scan. It gathers start-code records,
 * drops per-frame meta tags and rewrites the kept NAL units through NormalizeElementaryStream. One
 * ClipCopyUnwrapResult is handed down the pipeline and filled in as it goes, collecting paths,
 * counters, the last ffmpeg exit code and the message. WriteReport dumps that object as a text
 * report whenever a report path is set, on failure as well as success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace tester_app_mp4_exporter
{
    /// <summary>
    /// Holds no instance state: every helper is static and all per-run state travels in the
    /// ClipCopyUnwrapResult passed along, so one instance can serve repeated Run and RunJpeg calls.
    /// </summary>
    internal sealed class ClipCopyUnwrapService
    {
        /// <summary>
        /// Used twice: as the pattern that marks record boundaries when scanning the input, and as
        /// the prefix written before every NAL unit in the normalized output, so 3-byte start codes
        /// in the input come out as 4-byte ones.
        /// </summary>
        private static readonly byte[] FourByteStartCode = new byte[] { 0x00, 0x00, 0x00, 0x01 };
        /// <summary>
        /// Searched for across the whole file, and only on the heuristic path; a hit decides that
        /// the codec is HEVC and gives the offset where extraction begins.
        /// </summary>
        private static readonly byte[] FirstVpsPattern = new byte[] { 0x00, 0x00, 0x00, 0x01, 0x40, 0x01 };
        /// <summary>
        /// The twelve bytes that MatchesPerFrameMetaTag compares before it checks the float that
        /// follows; whole records or record tails matching it are removed from the stream.
        /// </summary>
        private static readonly byte[] PerFrameMetaPrefix = new byte[] { 0x00, 0x00, 0x01, 0x0A, 0x00, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Internal outcome shared by <see cref="Run"/> and <see cref="RunJpeg"/>.
        /// </summary>
        private struct ElementaryExtractOutcome
        {
            /// <summary>
            /// False in the default value, so the early `return default` failure paths in
            /// TryExtractElementaryStream read as unsuccessful without setting anything else.
            /// </summary>
            public bool Success;
            public G2FDbContainerInfo ContainerInfo;
            public bool UseFormalPath;
            /// <summary>
            /// The parser's frame rate on the formal path and 0 on the heuristic one; 0 makes the
            /// MP4 argument builders omit -r and makes the JPEG builder fall back to 25 fps.
            /// </summary>
            public float FpsHint;
            /// <summary>
            /// Either "h264" or "hevc", passed straight to ffmpeg's -f option for the raw input.
            /// </summary>
            public string FfmpegDemuxFormat;
        }

        /// <summary>
        /// JPEG sequence export inputs (avoids long positional lists and optional-arg conflicts).
        /// </summary>
        internal struct JpegExportRequest
        {
            public string InputPath;
            public string JpegOutputDirectory;
            /// <summary>
            /// When empty, the elementary stream is written next to InputPath with its extension
            /// replaced by .h264 or .hevc.
            /// </summary>
            public string HevcOutputPath;
            public string ReportPath;
            public string FfmpegPath;
            public string FfprobePath;
            /// <summary>
            /// Converted to the mjpeg -q:v value through ToFfmpegQv.
            /// </summary>
            public JpegQualityPreset Quality;
            public string VideoFilter;
            /// <summary>
            /// When true the combined filter text goes to -filter_complex and MapLabel is passed to
            /// -map; otherwise the text goes to -vf and MapLabel is ignored.
            /// </summary>
            public bool UseFilterComplex;
            public string MapLabel;
            public string OverlayImagePath;
            /// <summary>
            /// Frame rate for looping the overlay image as a second input; values of 0 or below
            /// become 25. The image is only added when its file exists.
            /// </summary>
            public float OverlayImageLoopFramerate;

            // EXIF / report metadata
            public string DeviceId;
            /// <summary>
            /// Preferred source for the first-frame EXIF time when set and not default, and
            /// converted to local time for the export report; in both uses an Unspecified value is
            /// read as UTC.
            /// </summary>
            public DateTime? ClipStartUtc;
            public string AppVersionLabel;
            /// <summary>
            /// EXIF is only written when this is set and the JPEG export itself succeeded.
            /// </summary>
            public bool WriteExif;
            /// <summary>
            /// Appended after VideoFilter with a comma; its content also decides the watermark and
            /// timecode flags in the export report.
            /// </summary>
            public string OverlayDrawtextChain;
            public string NvrLabel;
            /// <summary>
            /// Passed through to the export report only.
            /// </summary>
            public DateTime? RequestedFromLocal;
            public DateTime? RequestedToLocal;
        }

        // ── MP4 export path ────────────────────────────────

        public ClipCopyUnwrapResult Run(
            string inputPath,
            string outputMp4Path,
            string hevcOutputPath,
            string reportPath,
            string ffmpegPath,
            Mp4VideoMode videoMode)
        {
            // AppliedVideoMode starts equal to the requested mode, and CreateMp4 later overwrites
            // it with the mode actually used.
            ClipCopyUnwrapResult result = new ClipCopyUnwrapResult
            {
                InputPath = inputPath,
                Mp4OutputPath = outputMp4Path,
                RequestedVideoMode = videoMode,
                AppliedVideoMode = videoMode,
                ReportPath = reportPath
            };

            // Input and output checks come before any directory is created, and each failure still
            // writes the text report so the reason is also on disk.
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                result.Message = "Input clipcopy artifact was not found.";
                WriteReport(result, null);
                return result;
            }

            if (string.IsNullOrWhiteSpace(outputMp4Path))
            {
                result.Message = "Target MP4 path is missing.";
                WriteReport(result, null);
                return result;
            }

            // An empty path falls back to the bare name "ffmpeg", which Process.Start then has to
            // resolve from the environment.
            if (string.IsNullOrWhiteSpace(ffmpegPath))
                ffmpegPath = "ffmpeg";

            // Creates the parent folders of the MP4 and report files up front; CreateDirectory
            // does nothing when a folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputMp4Path)));
            if (!string.IsNullOrWhiteSpace(reportPath))
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)));

            // Passes the MP4 path as the base for the default elementary stream name, so
            // out/clip.mp4 yields out/clip.hevc or out/clip.h264 unless an explicit path was
            // given. On failure the helper has already set the message and written the report,
            // hence the bare return.
            ElementaryExtractOutcome extract = TryExtractElementaryStream(inputPath, hevcOutputPath, outputMp4Path, result);
            if (!extract.Success)
                return result;

            G2FDbContainerInfo containerInfo = extract.ContainerInfo;
            bool useFormalPath = extract.UseFormalPath;
            float fpsHint = extract.FpsHint;
            string ffmpegDemuxFormat = extract.FfmpegDemuxFormat;

            // Title and creation time are only embedded when the container header was used; on the
            // heuristic path both stay null and AppendMetadata adds nothing.
            string metadataTitle = useFormalPath ? ChooseMetadataTitle(containerInfo) : null;
            // A default timestamp means the parser found none. The format emits T and Z as literal
            // characters and uses the invariant culture, so the text is the same on any machine.
            string metadataTimestamp = useFormalPath && containerInfo.TimestampUtc != default(DateTime) ? containerInfo.TimestampUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) : null;

            // CreateMp4 reads the stream from result.HevcOutputPath, which
            // TryExtractElementaryStream filled in, for H.264 input as well.
            result.Success = CreateMp4(result.HevcOutputPath, outputMp4Path, ffmpegPath, videoMode, fpsHint, metadataTitle, metadataTimestamp, ffmpegDemuxFormat, result, out string ffmpegStdErr);
            // Any codec family other than Avc is reported as HEVC; on failure only the last ffmpeg
            // exit code is quoted.
            result.Message = result.Success
                ? string.Format("Clipcopy artifact was unwrapped to {0} and converted into MP4.",
                    result.DetectedVideoCodecFamily == G2VideoCodecFamily.Avc ? "H.264" : "HEVC")
                : string.Format("ffmpeg failed to create MP4. Exit code: {0}", result.FfmpegExitCode);

            // The summary suffix is added only on the formal path, because these fields come from
            // a header the parser accepted.
            if (useFormalPath)
            {
                result.Message += string.Format(
                    " [G2FDb: {0} {1}, {2} GOPs, {3:F0} fps, camera=\"{4}\", meta-tags-stripped={5}]",
                    containerInfo.VideoCodecFamily,
                    containerInfo.ParserPathUsed ?? "?",
                    containerInfo.GopCount,
                    containerInfo.FrameRate,
                    containerInfo.CameraName ?? "?",
                    result.SkippedMetaTagCount);
            }

            // Appends the collected ffmpeg stderr, which in automatic mode may hold the output of
            // both the copy and the re-encode attempts.
            if (!string.IsNullOrWhiteSpace(ffmpegStdErr))
                result.Message += Environment.NewLine + ffmpegStdErr.Trim();

            // The final report includes the container details and is written even when ffmpeg
            // failed.
            WriteReport(result, containerInfo);
            return result;
        }

        // ── JPEG sequence export path ──────────────────────

        public ClipCopyUnwrapResult RunJpeg(JpegExportRequest request)
        {
            // JPEG export does not choose an MP4 mode, so both mode fields are fixed to Auto only
            // for the report, and Mp4OutputPath stays unset.
            ClipCopyUnwrapResult result = new ClipCopyUnwrapResult
            {
                InputPath = request.InputPath,
                ReportPath = request.ReportPath,
                RequestedVideoMode = Mp4VideoMode.Auto,
                AppliedVideoMode = Mp4VideoMode.Auto
            };

            if (string.IsNullOrWhiteSpace(request.InputPath) || !File.Exists(request.InputPath))
            {
                result.Message = "Input clipcopy artifact was not found.";
                WriteReport(result, null);
                return result;
            }

            if (string.IsNullOrWhiteSpace(request.JpegOutputDirectory))
            {
                result.Message = "JPEG output directory is missing.";
                WriteReport(result, null);
                return result;
            }

            // Defaults mirror Run: bare executable names are used when no path is supplied.
            string effectiveFfmpegPath = string.IsNullOrWhiteSpace(request.FfmpegPath) ? "ffmpeg" : request.FfmpegPath;
            string effectiveFfprobePath = string.IsNullOrWhiteSpace(request.FfprobePath) ? "ffprobe" : request.FfprobePath;

            // Creates the JPEG folder itself rather than its parent; CreateJpegSequence creates it
            // again, which has no further effect.
            Directory.CreateDirectory(Path.GetFullPath(request.JpegOutputDirectory));
            if (!string.IsNullOrWhiteSpace(request.ReportPath))
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.ReportPath)));

            // The input path doubles as the base for the default elementary stream name, so
            // in/clip.dat becomes in/clip.h264 beside the input file.
            ElementaryExtractOutcome extract = TryExtractElementaryStream(
                request.InputPath,
                request.HevcOutputPath,
                request.InputPath,
                result);

            if (!extract.Success)
                return result;

            G2FDbContainerInfo containerInfo = extract.ContainerInfo;
            bool useFormalPath = extract.UseFormalPath;
            float fpsHint = extract.FpsHint;
            string ffmpegDemuxFormat = extract.FfmpegDemuxFormat;

            // The preset becomes the number passed after -q:v; for ffmpeg's mjpeg encoder a lower
            // number means higher quality.
            int qv = request.Quality.ToFfmpegQv();

            // Builds one filter string: VideoFilter first, then the drawtext chain after a comma,
            // so "scale=1280:-2" and "drawtext=..." become "scale=1280:-2,drawtext=...". When
            // VideoFilter is blank the chain is used alone.
            string combinedVideoFilter = request.VideoFilter;
            if (!string.IsNullOrWhiteSpace(request.OverlayDrawtextChain))
            {
                combinedVideoFilter = string.IsNullOrWhiteSpace(combinedVideoFilter)
                    ? request.OverlayDrawtextChain
                    : combinedVideoFilter + "," + request.OverlayDrawtextChain;
            }

            // Only logs the path; whether the image is really added depends on the file existing
            // when BuildJpegArguments runs.
            if (!string.IsNullOrEmpty(request.OverlayImagePath))
            {
                Console.WriteLine("[jpeg-overlay] Image watermark active, logo path: " + request.OverlayImagePath);
            }

            // Frame-count validation happens inside this call; a false return means either ffmpeg
            // failed or the JPEG count did not match.
            bool success = CreateJpegSequence(
                result.HevcOutputPath,
                request.JpegOutputDirectory,
                effectiveFfmpegPath,
                effectiveFfprobePath,
                ffmpegDemuxFormat,
                fpsHint,
                qv,
                combinedVideoFilter,
                request.UseFilterComplex,
                request.MapLabel,
                request.OverlayImagePath,
                request.OverlayImageLoopFramerate,
                result,
                out string jpegFfmpegStdErr);

            result.Success = success;
            // On failure the message CreateJpegSequence already set (ffmpeg failure or validation
            // text) is kept; the generic exit-code text is used only when nothing was set.
            result.Message = success
                ? string.Format(
                    "Clipcopy artifact was unwrapped to {0} and exported as JPEG sequence.",
                    result.DetectedVideoCodecFamily == G2VideoCodecFamily.Avc ? "H.264" : "HEVC")
                : (string.IsNullOrWhiteSpace(result.Message) ? string.Format(CultureInfo.InvariantCulture, "JPEG export failed. ffmpeg exit code: {0}", result.FfmpegExitCode) : result.Message);

            if (useFormalPath)
            {
                result.Message += string.Format(
                    " [G2FDb: {0} {1}, {2} GOPs, {3:F0} fps, camera=\"{4}\", meta-tags-stripped={5}]",
                    containerInfo.VideoCodecFamily,
                    containerInfo.ParserPathUsed ?? "?",
                    containerInfo.GopCount,
                    containerInfo.FrameRate,
                    containerInfo.CameraName ?? "?",
                    result.SkippedMetaTagCount);
            }

            if (!string.IsNullOrWhiteSpace(jpegFfmpegStdErr))
                result.Message += Environment.NewLine + jpegFfmpegStdErr.Trim();

            // EXIF writing
            if (success && request.WriteExif)
            {
                // The EXIF start time comes from the request, then the container, then the current
                // clock. The frame rate falls back to 25 when the header gave none, matching the
                // JPEG builder's default.
                DateTime firstFrameLocal = ResolveFirstFrameLocalTime(request, containerInfo);
                double fpsForExif = (useFormalPath && containerInfo.FrameRate > 0) ? containerInfo.FrameRate : 25.0;

                // TotalFrames is the number of JPEG files counted after the run, not the count
                // ffmpeg reported.
                JpegExifWriterService.Request exifReq = new JpegExifWriterService.Request
                {
                    JpegDirectory = request.JpegOutputDirectory,
                    Make = "TALDETEC",
                    CameraModel = containerInfo?.CameraName,
                    Software = string.IsNullOrWhiteSpace(request.AppVersionLabel) ? "TALDETEC MP4 Manager" : request.AppVersionLabel,
                    FirstFrameLocalTime = firstFrameLocal,
                    FpsHint = fpsForExif,
                    DeviceId = request.DeviceId ?? string.Empty,
                    TotalFrames = result.ActualJpegFileCount
                };
                // The camera model falls back from the container name to the name copied during
                // extraction, then to "unknown", so the EXIF field is never left blank.
                if (string.IsNullOrWhiteSpace(exifReq.CameraModel) && result.ParsedCameraName != null) exifReq.CameraModel = result.ParsedCameraName;
                if (string.IsNullOrWhiteSpace(exifReq.CameraModel)) exifReq.CameraModel = "unknown";

                var exifWriter = new JpegExifWriterService();
                // EXIF failures do not change Success; they only add counts and, when a first
                // error text exists, a line to the message.
                var exifResult = exifWriter.WriteAll(exifReq);
                result.ExifProcessedCount = exifResult.ProcessedCount;
                result.ExifFailedCount = exifResult.FailedCount;

                if (exifResult.FailedCount > 0 && !String.IsNullOrEmpty(exifResult.FirstError))
                {
                    result.Message += Environment.NewLine + string.Format(CultureInfo.InvariantCulture,
                        "EXIF writing had {0} failures. First error: {1}",
                        exifResult.FailedCount, exifResult.FirstError);
                }
            }

            // jpeg.txt export report, with the result of the frame count validation
            if (result.ActualJpegFileCount > 0)
            {
                // Runs only when at least one JPEG was counted. Any exception from building or
                // writing the report is logged and swallowed, so it never changes Success or the
                // message.
                try
                {
                    // Fields prefer the container info and fall back to the names copied into
                    // result. The watermark flag is set by an image path, or by a drawtext chain
                    // with a literal text drawtext but no pts\:localtime. The timecode flag is set
                    // by pts\:localtime in either filter string. A chain holding both a text and a
                    // timecode drawtext therefore sets only the timecode flag, unless an image
                    // path is also given.
                    var reportReq = new JpegExportReportWriter.Request
                    {
                        JpegDirectory = request.JpegOutputDirectory,
                        CameraName = containerInfo != null ? containerInfo.CameraName : result.ParsedCameraName,
                        ProductName = containerInfo != null ? containerInfo.ProductName : result.ParsedProductName,
                        DisplayName = containerInfo != null ? containerInfo.ExportDisplayName : result.ParsedDisplayName,
                        DeviceId = request.DeviceId,
                        NvrLabel = request.NvrLabel,
                        ClipStartLocal = request.ClipStartUtc.HasValue
                            ? DateTime.SpecifyKind(request.ClipStartUtc.Value, DateTimeKind.Utc).ToLocalTime()
                            : (DateTime?)null,
                        RequestedFromLocal = request.RequestedFromLocal,
                        RequestedToLocal = request.RequestedToLocal,
                        FrameRate = useFormalPath && containerInfo.FrameRate > 0 ? containerInfo.FrameRate : 25f,
                        FrameCount = result.ActualJpegFileCount,
                        TotalBytes = result.JpegTotalOutputBytes,
                        Quality = request.Quality,
                        SoftwareLabel = request.AppVersionLabel,
                        OverlayWatermarkActive = (!string.IsNullOrWhiteSpace(request.OverlayImagePath)) || (!string.IsNullOrWhiteSpace(request.OverlayDrawtextChain) && request.OverlayDrawtextChain.IndexOf("drawtext=text='", StringComparison.Ordinal) >= 0 && request.OverlayDrawtextChain.IndexOf("pts\\:localtime", StringComparison.Ordinal) < 0),
                        OverlayTimecodeActive = (!string.IsNullOrWhiteSpace(request.OverlayDrawtextChain) && request.OverlayDrawtextChain.IndexOf("pts\\:localtime", StringComparison.Ordinal) >= 0) || (!string.IsNullOrWhiteSpace(request.VideoFilter) && request.VideoFilter.IndexOf("pts\\:localtime", StringComparison.Ordinal) >= 0),
                        ExifProcessedCount = result.ExifProcessedCount,
                        ExifFailedCount = result.ExifFailedCount,
                        FrameCountValidationPassed = result.JpegValidationPassed,
                        FfmpegReportedFrames = result.FfmpegReportedFrameCount,
                        DetectedCodec = result.DetectedVideoCodecFamily
                    };
                    var reportWriter = new JpegExportReportWriter();
                    // The writer returns the written path; when that is empty, nothing is logged.
                    string reportPath = reportWriter.Write(reportReq);
                    if (!string.IsNullOrEmpty(reportPath))
                    {
                        Console.WriteLine("[jpeg-report] Written: " + reportPath + " (validation=" + (result.JpegValidationPassed ? "PASSED" : "FAILED") + ")");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[jpeg-report] Failed to write report: " + ex.Message);
                }
            }

            // The general text report is written last, so it includes the EXIF counts and the
            // final message.
            WriteReport(result, containerInfo);
            return result;
        }

        /// <summary>
        /// The chosen UTC instant is converted with ToLocalTime, so the returned value depends on
        /// the time zone of the machine running the export.
        /// </summary>
        private static DateTime ResolveFirstFrameLocalTime(JpegExportRequest request, G2FDbContainerInfo containerInfo)
        {
            DateTime utc;
            // Time source priority: a non-default requested clip start, then the container
            // timestamp, then the current time. A Local requested value is converted with
            // ToUniversalTime; Unspecified kind is taken as UTC, as in the export report.
            if (request.ClipStartUtc.HasValue && request.ClipStartUtc.Value != default(DateTime))
            {
                DateTime raw = request.ClipStartUtc.Value;
                utc = raw.Kind == DateTimeKind.Local ? raw.ToUniversalTime() : DateTime.SpecifyKind(raw, DateTimeKind.Utc);
            }
            else if (containerInfo != null && containerInfo.TimestampUtc != default(DateTime))
            {
                utc = DateTime.SpecifyKind(containerInfo.TimestampUtc, DateTimeKind.Utc);
            }
            else
            {
                utc = DateTime.UtcNow;
            }

            return utc.ToLocalTime();
        }

        // ── Elementary stream extraction (shared by MP4 and JPEG) ─────────────

        /// <remarks>
        /// Does not modify <see cref="ClipCopyUnwrapResult.Mp4OutputPath"/> so JPEG-only export keeps a clean summary.
        /// </remarks>
        private static ElementaryExtractOutcome TryExtractElementaryStream(
            string inputPath,
            string hevcOutputPathFromOptions,
            string pathForHevcDefaultExtension,
            ClipCopyUnwrapResult result)
        {
            // G2FDb-guided parse
            G2FDbHeaderParser parser = new G2FDbHeaderParser();
            // containerInfo is read below without a null check, so a usable object is expected
            // back even for an unreadable header; its Valid flag and offsets decide whether it is
            // trusted.
            G2FDbContainerInfo containerInfo = parser.Parse(inputPath);
            // The formal path requires a valid header, a positive first video offset, an end
            // beyond that offset and a codec family of HEVC or Avc. Any other outcome, such as a
            // valid header reporting offset 0, switches to the byte-pattern heuristics.
            bool useFormalPath = containerInfo.Valid
                && containerInfo.FirstVideoOffset > 0
                && containerInfo.VideoDataEnd > containerInfo.FirstVideoOffset
                && (containerInfo.VideoCodecFamily == G2VideoCodecFamily.Hevc
                    || containerInfo.VideoCodecFamily == G2VideoCodecFamily.Avc);

            // Names are copied into the result on either path, so later fallbacks can use them
            // even when the header was not trusted for extraction.
            result.UsedFormalParser = useFormalPath;
            result.ParsedCameraName = containerInfo.CameraName;
            result.ParsedProductName = containerInfo.ProductName;
            result.ParsedDisplayName = containerInfo.ExportDisplayName;

            Console.WriteLine("[unwrap] G2FDb parse: valid={0}, codec={1}, fps={2:F1}, gops={3}, camera=\"{4}\"",
                containerInfo.Valid,
                containerInfo.VideoCodecFamily,
                containerInfo.FrameRate,
                containerInfo.GopCount,
                containerInfo.CameraName ?? "(unknown)");

            if (useFormalPath)
            {
                Console.WriteLine("[unwrap] Using formal G2FDb-guided extraction path ({0}).", containerInfo.ParserPathUsed ?? "parser");
            }
            else
            {
                Console.WriteLine("[unwrap] Falling back to heuristic extraction path.");
            }

            // The whole file is read into memory; all later offsets index this array.
            byte[] inputBytes = File.ReadAllBytes(inputPath);

            int firstVideoOffset;
            G2VideoCodecFamily detectedCodec;

            if (useFormalPath)
            {
                firstVideoOffset = containerInfo.FirstVideoOffset;
                detectedCodec = containerInfo.VideoCodecFamily;
            }
            else
            {
                // Heuristic order: the HEVC pattern first, then an H.264 four-byte NAL of type 7,
                // then of type 5, the SPS and IDR that the failure message names.
                firstVideoOffset = FindPattern(inputBytes, FirstVpsPattern);
                if (firstVideoOffset >= 0)
                {
                    detectedCodec = G2VideoCodecFamily.Hevc;
                }
                else
                {
                    // The codec is set to Avc whenever the HEVC pattern is missing, even if no
                    // H.264 NAL is found either.
                    firstVideoOffset = FindFirstAvcFourByteNal(inputBytes, 0, 7);
                    if (firstVideoOffset < 0)
                        firstVideoOffset = FindFirstAvcFourByteNal(inputBytes, 0, 5);

                    detectedCodec = G2VideoCodecFamily.Avc;
                }
            }

            // Codec and output path are recorded before the offset check, so the failure report
            // still names an elementary stream path.
            result.DetectedVideoCodecFamily = detectedCodec;
            string extension = detectedCodec == G2VideoCodecFamily.Avc ? ".h264" : ".hevc";
            // An explicit path is used as given, even if its extension does not match the detected
            // codec.
            result.HevcOutputPath = string.IsNullOrWhiteSpace(hevcOutputPathFromOptions)
                ? Path.ChangeExtension(pathForHevcDefaultExtension, extension)
                : hevcOutputPathFromOptions;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(result.HevcOutputPath)));

            // Only the heuristic searches can yield -1 here, because the formal path requires a
            // positive offset.
            if (firstVideoOffset < 0)
            {
                result.Message = "Could not locate HEVC VPS or H.264 SPS/IDR (4-byte Annex-B) in the clipcopy artifact.";
                WriteReport(result, containerInfo);
                return default;
            }

            // The record scan starts up to 8 bytes before the located offset, clamped at 0, so a
            // start code beginning in those bytes is also collected. An offset of 0x120 scans from
            // 0x118, and an offset of 5 scans from 0.
            int extractionStart = Math.Max(0, firstVideoOffset - 8);
            // The formal path stops at the header's video end; the heuristic path scans to the end
            // of the file.
            int extractionEnd = useFormalPath && containerInfo.VideoDataEnd > extractionStart
                ? containerInfo.VideoDataEnd
                : inputBytes.Length;

            // Every four-byte start code in the range starts a record, and each record runs up to
            // the next one, or to extractionEnd for the last.
            List<int> recordOffsets = FindRecordOffsets(inputBytes, extractionStart, extractionEnd);
            if (recordOffsets.Count == 0)
            {
                result.Message = "No clipcopy records were found after the video bootstrap region.";
                WriteReport(result, containerInfo);
                return default;
            }

            // Meta filtering needs both the formal path and a positive tag size; the size is read
            // on either path but used only when the filter is on.
            bool useMetaFilter = useFormalPath && containerInfo.PerFrameMetaTagSize > 0;
            int metaTagSize = containerInfo.PerFrameMetaTagSize;

            using (MemoryStream extractedVideoStream = new MemoryStream())
            {
                // Records pass two checks here: whole-record meta tags are skipped and counted,
                // and records whose header bytes are not allowed are dropped without being
                // counted.
                for (int i = 0; i < recordOffsets.Count; i++)
                {
                    int recordOffset = recordOffsets[i];
                    // The two header bytes at +4 and +5 must exist; shorter tails are ignored.
                    if (recordOffset + 6 > inputBytes.Length)
                        continue;

                    byte firstNalByte = inputBytes[recordOffset + 4];
                    byte secondNalByte = inputBytes[recordOffset + 5];

                    // A meta-tag record is the four-byte start code followed by 0x0A, so checking
                    // from offset+1 lines its last three start-code bytes and the 0x0A up with the
                    // first four bytes of PerFrameMetaPrefix.
                    if (useMetaFilter && firstNalByte == 0x0A && recordOffset >= 0)
                    {
                        if (MatchesPerFrameMetaTag(inputBytes, recordOffset + 1))
                        {
                            result.SkippedMetaTagCount++;
                            continue;
                        }
                    }

                    if (!IsAllowedVideoRecord(firstNalByte, secondNalByte, detectedCodec))
                        continue;

                    // Record length is the distance to the next record, so bytes between two start
                    // codes, a trailing meta tag included, belong to the earlier record; records
                    // at 100 and 160 give a length of 60.
                    int nextOffset = i + 1 < recordOffsets.Count ? recordOffsets[i + 1] : extractionEnd;
                    int nalLength = nextOffset - recordOffset;
                    if (nalLength <= 0)
                        continue;

                    // When the last metaTagSize bytes of a record match a meta tag they are cut
                    // off before writing, so a 60-byte record with a 20-byte tag writes 40 bytes.
                    // The final record is never trimmed this way.
                    if (useMetaFilter && nalLength > metaTagSize && i + 1 < recordOffsets.Count)
                    {
                        int possibleMetaStart = recordOffset + nalLength - metaTagSize;
                        if (MatchesPerFrameMetaTag(inputBytes, possibleMetaStart))
                        {
                            nalLength -= metaTagSize;
                        }
                    }

                    // Writes the record together with its own start code;
                    // NormalizeElementaryStream later splits the data again on every start code.
                    extractedVideoStream.Write(inputBytes, recordOffset, nalLength);
                    result.SelectedNalUnitCount++;
                }

                // Normalization writes the output file and fills HevcBytesWritten,
                // NormalizedNalUnitCount and RejectedNalUnitCount.
                byte[] candidateBytes = extractedVideoStream.ToArray();
                NormalizeElementaryStream(candidateBytes, result.HevcOutputPath, detectedCodec, result);
            }

            // Both checks are needed: records may have been selected while normalization rejected
            // every NAL unit, leaving zero bytes written.
            if (result.SelectedNalUnitCount == 0 || result.HevcBytesWritten == 0)
            {
                result.Message = "No video NAL units were extracted from the clipcopy artifact.";
                WriteReport(result, containerInfo);
                return default;
            }

            ElementaryExtractOutcome okOutcome = default;
            okOutcome.Success = true;
            okOutcome.ContainerInfo = containerInfo;
            okOutcome.UseFormalPath = useFormalPath;
            okOutcome.FpsHint = useFormalPath ? containerInfo.FrameRate : 0f;
            okOutcome.FfmpegDemuxFormat = detectedCodec == G2VideoCodecFamily.Avc ? "h264" : "hevc";
            return okOutcome;
        }

        /// <summary>
        /// Wraps a value in double quotes and backslash-escapes inner double quotes, so a"b becomes
        /// "a\"b". Null or empty gives "", so the option keeps its argument slot.
        /// </summary>
        private static string QuoteFfmpegArg(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "\"\"";

            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Argument order matters to ffmpeg: -r and -f before the first -i apply to the elementary
        /// stream input, and the looped image becomes the second input. The filter, codec and
        /// image2 options follow as output options.
        /// </summary>
        private static string BuildJpegArguments(
            string inputElementaryPath,
            string outputPattern,
            string ffmpegDemuxFormat,
            float fpsHint,
            int qv,
            string videoFilter,
            bool useFilterComplex,
            string mapLabel,
            string overlayImagePath,
            float overlayImageLoopFramerate)
        {
            // Same leading options as the MP4 builders: overwrite the output, log only warnings,
            // and ignore decode errors in the stream.
            StringBuilder args = new StringBuilder();
            args.Append("-y -v warning -err_detect ignore_err");

            // IMPORTANT: JPEG sequences need a real rate hint (25fps fallback) — otherwise a broken ES yields a
            // single frame instead of many JPEG files and playback breaks.
            float effectiveFps = fpsHint > 0 ? fpsHint : 25.0f;
            // Formatted with two decimals in the invariant culture, so 25 becomes "25.00" and
            // 29.97 stays "29.97" whatever the locale.
            args.Append(" -r ");
            args.Append(effectiveFps.ToString("0.00", CultureInfo.InvariantCulture));

            args.AppendFormat(
                CultureInfo.InvariantCulture,
                " -f {0} -i {1}",
                ffmpegDemuxFormat,
                QuoteFfmpegArg(inputElementaryPath));

            // The image input is added only when the file exists at build time; with a missing
            // file the arguments carry a single input.
            if (!string.IsNullOrEmpty(overlayImagePath) && File.Exists(overlayImagePath))
            {
                float effectiveLoopFps = overlayImageLoopFramerate > 0 ? overlayImageLoopFramerate : 25f;
                args.AppendFormat(
                    CultureInfo.InvariantCulture,
                    " -loop 1 -framerate {0} -i {1}",
                    effectiveLoopFps.ToString("0.00", CultureInfo.InvariantCulture),
                    QuoteFfmpegArg(overlayImagePath));
            }

            // No filter text means no filter option at all.
            string filterArgument = string.Empty;
            if (!string.IsNullOrWhiteSpace(videoFilter))
            {
                if (useFilterComplex)
                {
                    // With filter_complex the output stream is chosen by -map; a null MapLabel
                    // becomes "" through QuoteFfmpegArg.
                    filterArgument = " -filter_complex " + QuoteFfmpegArg(videoFilter) + " -map " + QuoteFfmpegArg(mapLabel ?? string.Empty);
                }
                else
                {
                    filterArgument = " -vf " + QuoteFfmpegArg(videoFilter);
                }
            }

            args.Append(filterArgument);

            // -vsync 0 prevents ffmpeg from duplicating / dropping frames to match a derived fps — critical
            // for judicial/export integrity: one JPEG per image2 output frame in stream order.
            args.Append(" -an -vsync 0 -c:v mjpeg -q:v ");
            // qv is written as an invariant integer after -q:v.
            args.Append(qv.ToString(CultureInfo.InvariantCulture));
            // image2 expands the %08d in the pattern to eight zero-padded digits per file, for
            // example frame_00000042.jpg.
            args.Append(" -f image2 ");
            args.Append(QuoteFfmpegArg(outputPattern));
            
            return args.ToString();
        }

        /// <summary>
        /// Runs ffmpeg for the JPEG export and then checks the number of files written against a
        /// frame count taken from ffmpeg's stderr or, failing that, from ffprobe. It records the
        /// command, counts and total size in result. It returns the validation outcome, not just
        /// ffmpeg's success.
        /// </summary>
        private static bool CreateJpegSequence(
            string inputElementaryPath,
            string jpegOutputDirectory,
            string ffmpegPath,
            string ffprobePath,
            string ffmpegDemuxFormat,
            float fpsHint,
            int qv,
            string videoFilter,
            bool useFilterComplex,
            string mapLabel,
            string overlayImagePath,
            float overlayImageLoopFramerate,
            ClipCopyUnwrapResult result,
            out string ffmpegStdErr)
        {
            ffmpegStdErr = string.Empty;
            result.JpegOutputDirectory = jpegOutputDirectory;
            result.JpegFfmpegCommand = string.Empty;
            Directory.CreateDirectory(Path.GetFullPath(jpegOutputDirectory));

            // Path.Combine may produce backslashes on Windows, and these are turned into forward
            // slashes, so out\jpg\frame_%08d.jpg becomes out/jpg/frame_%08d.jpg.
            string outputPattern = Path.Combine(jpegOutputDirectory, "frame_%08d.jpg").Replace("\\", "/");
            string arguments = BuildJpegArguments(
                inputElementaryPath,
                outputPattern,
                ffmpegDemuxFormat,
                fpsHint,
                qv,
                videoFilter,
                useFilterComplex,
                mapLabel,
                overlayImagePath,
                overlayImageLoopFramerate);

            // Stored before the run, so the exact command is on record even when ffmpeg fails.
            result.JpegFfmpegCommand = ffmpegPath + " " + arguments;

            // No single output file is checked here: the empty path and verifySingleOutputFile
            // false mean nothing is deleted beforehand and success rests only on exit code 0.
            if (!RunFfmpeg(ffmpegPath, arguments, string.Empty, result, out ffmpegStdErr, verifySingleOutputFile: false))
            {
                result.JpegValidationPassed = false;
                result.Message = "ffmpeg did not complete successfully for JPEG export.";
                return false;
            }

            // FfmpegFrameLineParsed records whether the count came from ffmpeg itself. When it did
            // not, ffprobe counts frames in the elementary stream and its message is appended to
            // the stderr text.
            int? reportedFrameCount = JpegFfmpegFrameCounter.TryParseFinalFrameCount(ffmpegStdErr);
            result.FfmpegFrameLineParsed = reportedFrameCount.HasValue;
            if (!reportedFrameCount.HasValue)
            {
                string ffprobeMsg;
                reportedFrameCount = JpegFfmpegFrameCounter.TryReadNbReadFramesViaFfprobe(ffprobePath, inputElementaryPath, out ffprobeMsg);
                if (!string.IsNullOrWhiteSpace(ffprobeMsg))
                {
                    ffmpegStdErr = string.IsNullOrWhiteSpace(ffmpegStdErr) ? ffprobeMsg : ffmpegStdErr + Environment.NewLine + ffprobeMsg;
                }
            }

            result.FfmpegReportedFrameCount = reportedFrameCount;

            int actualFileCount = JpegFfmpegFrameCounter.CountJpegFiles(jpegOutputDirectory);
            result.ActualJpegFileCount = actualFileCount;

            // Overlay drawtext + image watermark can shift/consume frames vs ffprobe; variable rate also needs headroom.
            bool hasImageWatermark = !string.IsNullOrEmpty(overlayImagePath) && File.Exists(overlayImagePath);
            // A missing fps hint is treated as a variable-rate stream.
            bool variableRateContainer = fpsHint <= 0;
            int allowedDifference;
            // Tolerance for the file count is exact with no image overlay and 2 with one. With an
            // image on a variable-rate stream it is 5% of the files but at least 10, so 100 files
            // allow 10 and 400 files allow 20.
            if (hasImageWatermark && variableRateContainer)
                allowedDifference = Math.Max(10, (int)Math.Ceiling(actualFileCount * 0.05));
            else if (hasImageWatermark)
                allowedDifference = 2;
            else
                allowedDifference = 0;

            string validationMessage;
            // A failed check replaces result.Message with the validator's text, or with a generic
            // text when the validator gives none.
            bool validationOk = JpegFfmpegFrameCounter.ValidateFrameCount(actualFileCount, reportedFrameCount, allowedDifference, out validationMessage);
            result.JpegValidationPassed = validationOk;
            if (!validationOk)
            {
                result.Message = validationMessage ?? "JPEG frame count validation failed.";
            }

            // Sums the sizes of all .jpg files directly in the folder; an enumeration or size
            // error leaves the running total as it stood.
            long totalJpegBytes = 0L;
            if (Directory.Exists(jpegOutputDirectory))
            {
                try
                {
                    foreach (string jpegPath in Directory.GetFiles(jpegOutputDirectory, "*.jpg", SearchOption.TopDirectoryOnly))
                    {
                        totalJpegBytes += new FileInfo(jpegPath).Length;
                    }
                }
                catch
                {
                    // ignore enumeration/size issues
                }
            }

            result.JpegTotalOutputBytes = totalJpegBytes;

            // Validation decides the return, so a clean ffmpeg exit with a mismatched count still
            // reports failure.
            return validationOk;
        }

        /// <summary>
        /// True when the 12-byte prefix matches at offset and, if 16 bytes are available, the
        /// single-precision value at offset+0x0C lies between 1 and 120 inclusive. When only the
        /// prefix fits, the prefix alone is enough. Out-of-range offsets give false instead of
        /// throwing.
        /// </summary>
        private static bool MatchesPerFrameMetaTag(byte[] data, int offset)
        {
            if (offset < 0 || offset + PerFrameMetaPrefix.Length > data.Length)
                return false;

            for (int i = 0; i < PerFrameMetaPrefix.Length; i++)
            {
                if (data[offset + i] != PerFrameMetaPrefix[i])
                    return false;
            }

            if (offset + 0x10 <= data.Length)
            {
                // BitConverter reads the four bytes in the machine's byte order.
                float fps = BitConverter.ToSingle(data, offset + 0x0C);
                return fps >= 1.0f && fps <= 120.0f;
            }

            return true;
        }

        /// <summary>
        /// Splits the collected records at every 3- or 4-byte start code and filters each NAL unit
        /// by type and content. It writes the kept units, each behind a fresh four-byte start code,
        /// to outputPath, replacing any existing file. Empty input returns before the file is
        /// opened, so no file is created.
        /// </summary>
        private static void NormalizeElementaryStream(byte[] candidateBytes, string outputPath, G2VideoCodecFamily codec, ClipCopyUnwrapResult result)
        {
            if (candidateBytes == null || candidateBytes.Length == 0)
                return;

            using (FileStream output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                int searchOffset = 0;
                // Each pass finds the start code at or after searchOffset; the NAL unit runs from
                // just after it up to the next start code or the end of the data.
                while (TryFindNextStartCode(candidateBytes, searchOffset, candidateBytes.Length, out StartCodeInfo current))
                {
                    int nalStart = current.Offset + current.Length;
                    // Stops when fewer than two bytes follow the start code, which also keeps the
                    // header read below inside the array.
                    if (nalStart + 1 >= candidateBytes.Length)
                        break;

                    StartCodeInfo next;
                    // Searching from nalStart means a zero run at the tail of a unit belongs to
                    // the next start code: bytes AA 00 00 00 01 end the unit at AA, because the
                    // 4-byte form is found at the first zero.
                    int nalEnd = TryFindNextStartCode(candidateBytes, nalStart, candidateBytes.Length, out next)
                        ? next.Offset
                        : candidateBytes.Length;

                    int nalLength = nalEnd - nalStart;
                    // A zero length only happens when the next start code sits right at nalStart;
                    // the loop then resumes there and treats it as the current start code.
                    if (nalLength <= 0)
                    {
                        searchOffset = nalStart;
                        continue;
                    }

                    // H.264 keeps the type in the low five bits of the first header byte, HEVC in
                    // bits 1 to 6: 0x65 gives AVC type 5 and 0x26 gives HEVC type 19.
                    int nalType = codec == G2VideoCodecFamily.Avc
                        ? candidateBytes[nalStart] & 0x1F
                        : (candidateBytes[nalStart] >> 1) & 0x3F;

                    if (!ShouldKeepNormalizedNalUnit(candidateBytes, nalStart, nalLength, nalType, codec))
                    {
                        result.RejectedNalUnitCount++;
                        searchOffset = nalEnd;
                        continue;
                    }

                    // Every kept unit gets a four-byte start code, and HevcBytesWritten counts
                    // those 4 bytes plus the unit, so a 100-byte unit adds 104.
                    output.Write(FourByteStartCode, 0, FourByteStartCode.Length);
                    output.Write(candidateBytes, nalStart, nalLength);
                    result.NormalizedNalUnitCount++;
                    result.HevcBytesWritten += FourByteStartCode.Length + nalLength;
                    searchOffset = nalEnd;
                }
            }
        }

        /// <summary>
        /// Finds the earliest start code in [searchStart, searchEnd) and reports its offset and
        /// length. At each position the 4-byte form is tested first, so 00 00 00 01 is reported as
        /// length 4 at its first zero rather than length 3 one byte later.
        /// </summary>
        private static bool TryFindNextStartCode(byte[] data, int searchStart, int searchEnd, out StartCodeInfo info)
        {
            int effectiveEnd = Math.Min(data.Length, searchEnd);
            int start = Math.Max(0, searchStart);

            // The bound leaves room for the three bytes of the short form; the four-byte test
            // carries its own bound check.
            for (int i = start; i <= effectiveEnd - 3; i++)
            {
                if (i + 4 <= effectiveEnd &&
                    data[i] == 0x00 &&
                    data[i + 1] == 0x00 &&
                    data[i + 2] == 0x00 &&
                    data[i + 3] == 0x01)
                {
                    info = new StartCodeInfo { Offset = i, Length = 4 };
                    return true;
                }

                if (data[i] == 0x00 && data[i + 1] == 0x00 && data[i + 2] == 0x01)
                {
                    info = new StartCodeInfo { Offset = i, Length = 3 };
                    return true;
                }
            }

            info = default(StartCodeInfo);
            return false;
        }

        /// <summary>
        /// Three gates in order: an allowed type for the codec, at least two bytes so a full header
        /// exists, and no padding pattern.
        /// </summary>
        private static bool ShouldKeepNormalizedNalUnit(byte[] data, int nalStart, int nalLength, int nalType, G2VideoCodecFamily codec)
        {
            if (codec == G2VideoCodecFamily.Avc)
            {
                if (!IsAllowedNormalizedNalTypeAvc(nalType))
                    return false;
            }
            else
            {
                if (!IsAllowedNormalizedNalTypeHevc(nalType))
                    return false;
            }

            if (nalLength < 2)
                return false;

            if (LooksLikeSyntheticPaddingUnit(data, nalStart, nalLength, nalType, codec))
                return false;

            return true;
        }

        /// <summary>
        /// Types 0 to 21 and the six listed higher values pass; 22 to 31, 36 to 38 and 41 upward
        /// are rejected, so 19 passes and 36 does not.
        /// </summary>
        private static bool IsAllowedNormalizedNalTypeHevc(int nalType)
        {
            // Keep only VCL slice types and parameter-set/AUD/SEI types that downstream decoders understand.
            if (nalType == 32 || nalType == 33 || nalType == 34 || nalType == 35 || nalType == 39 || nalType == 40)
                return true;
            if (nalType >= 0 && nalType <= 21)
                return true;

            return false;
        }

        /// <summary>
        /// Types 10 to 12 pass this check and are then screened by LooksLikeSyntheticPaddingUnit.
        /// </summary>
        private static bool IsAllowedNormalizedNalTypeAvc(int nalType)
        {
            // H.264: accept NAL unit types 1..12.
            if (nalType < 1 || nalType > 12)
                return false;

            return true;
        }

        /// <summary>
        /// Flags small filler-like units: any H.264 type 12 up to 16 bytes, any type 10 to 15 up to
        /// 8 bytes, and types 11 to 15 up to 12 bytes whose bytes after the header are all zero. A
        /// 10-byte HEVC type 13 unit with only zeros after its two-byte header is dropped, while
        /// one with a nonzero payload byte is kept.
        /// </summary>
        private static bool LooksLikeSyntheticPaddingUnit(byte[] data, int nalStart, int nalLength, int nalType, G2VideoCodecFamily codec)
        {
            // H.264 filler NAL (type 12) — remove stuffing if present at an access-unit boundary.
            if (codec == G2VideoCodecFamily.Avc && nalType == 12 && nalLength <= 16)
                return true;

            if (nalType >= 10 && nalType <= 15 && nalLength <= 8)
                return true;

            if (nalType == 11 || nalType == 12 || nalType == 13 || nalType == 14 || nalType == 15)
            {
                if (nalLength <= 12)
                {
                    // The header is one byte for H.264 and two for HEVC, so only the payload is
                    // checked for zeros.
                    int payloadOffset = codec == G2VideoCodecFamily.Avc ? 1 : 2;
                    int nonZeroCount = 0;
                    for (int i = nalStart + payloadOffset; i < nalStart + nalLength; i++)
                    {
                        if (data[i] != 0x00)
                            nonZeroCount++;
                    }

                    if (nonZeroCount == 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copy and Reencode each run one pass; any other mode first tries a stream copy. Unless
        /// that copy both succeeds and decodes cleanly, it re-encodes into the same path.
        /// AppliedVideoMode ends up as the last mode tried.
        /// </summary>
        private static bool CreateMp4(
            string inputElementaryPath,
            string outputMp4Path,
            string ffmpegPath,
            Mp4VideoMode requestedMode,
            float fpsHint,
            string metadataTitle,
            string metadataTimestamp,
            string ffmpegDemuxFormat,
            ClipCopyUnwrapResult result,
            out string ffmpegStdErr)
        {
            ffmpegStdErr = string.Empty;

            if (requestedMode == Mp4VideoMode.Copy)
            {
                result.AppliedVideoMode = Mp4VideoMode.Copy;
                string copyArgs = BuildCopyArguments(inputElementaryPath, outputMp4Path, fpsHint, metadataTitle, metadataTimestamp, ffmpegDemuxFormat);
                return RunFfmpeg(ffmpegPath, copyArgs, outputMp4Path, result, out ffmpegStdErr);
            }

            if (requestedMode == Mp4VideoMode.Reencode)
            {
                result.AppliedVideoMode = Mp4VideoMode.Reencode;
                string reencodeArgs = BuildReencodeArguments(inputElementaryPath, outputMp4Path, fpsHint, metadataTitle, metadataTimestamp, ffmpegDemuxFormat);
                return RunFfmpeg(ffmpegPath, reencodeArgs, outputMp4Path, result, out ffmpegStdErr);
            }

            // Copy pass of the automatic mode; its result is accepted only when ValidateOutput
            // finds no decode errors in the first frames.
            result.AppliedVideoMode = Mp4VideoMode.Copy;
            string firstPassArgs = BuildCopyArguments(inputElementaryPath, outputMp4Path, fpsHint, metadataTitle, metadataTimestamp, ffmpegDemuxFormat);
            bool copyOk = RunFfmpeg(ffmpegPath, firstPassArgs, outputMp4Path, result, out ffmpegStdErr);
            // Only this automatic path runs ValidateOutput; the explicit Copy and Reencode modes
            // rely on RunFfmpeg's exit-code and file-size check alone.
            if (copyOk && ValidateOutput(ffmpegPath, outputMp4Path))
                return true;

            // The re-encode overwrites the copy output, and from here on the FfmpegExitCode in
            // result belongs to this second run.
            result.AppliedVideoMode = Mp4VideoMode.Reencode;
            string secondPassArgs = BuildReencodeArguments(inputElementaryPath, outputMp4Path, fpsHint, metadataTitle, metadataTimestamp, ffmpegDemuxFormat);
            bool reencodeOk = RunFfmpeg(ffmpegPath, secondPassArgs, outputMp4Path, result, out string reencodeStdErr);
            // Stderr from both passes is kept, copy first.
            ffmpegStdErr = string.IsNullOrWhiteSpace(ffmpegStdErr) ? reencodeStdErr : ffmpegStdErr + Environment.NewLine + reencodeStdErr;
            return reencodeOk && ValidateOutput(ffmpegPath, outputMp4Path);
        }

        /// <summary>
        /// Builds a remux command: raw input, video copied without re-encoding, audio disabled,
        /// optional metadata, and +faststart so the index sits at the start of the file.
        /// </summary>
        private static string BuildCopyArguments(string inputElementaryPath, string outputMp4Path, float fpsHint, string metadataTitle, string metadataTimestamp, string ffmpegDemuxFormat)
        {
            StringBuilder args = new StringBuilder();
            args.Append("-y -v warning -err_detect ignore_err");
            // -r is only added for a positive hint, so on the heuristic path input timing is left
            // to ffmpeg's defaults.
            if (fpsHint > 0.0f)
            {
                args.Append(" -r ");
                args.Append(fpsHint.ToString("0.00", CultureInfo.InvariantCulture));
            }

            args.AppendFormat(
                CultureInfo.InvariantCulture,
                " -f {0} -i \"{1}\" -c:v copy -an",
                ffmpegDemuxFormat,
                inputElementaryPath);

            AppendMetadata(args, metadataTitle, metadataTimestamp);
            args.AppendFormat(" -movflags +faststart \"{0}\"", outputMp4Path);
            return args.ToString();
        }

        /// <summary>
        /// Same layout as BuildCopyArguments, but encodes with libx264 at CRF 18, preset veryfast
        /// and yuv420p, so HEVC input also comes out as H.264.
        /// </summary>
        private static string BuildReencodeArguments(string inputElementaryPath, string outputMp4Path, float fpsHint, string metadataTitle, string metadataTimestamp, string ffmpegDemuxFormat)
        {
            StringBuilder args = new StringBuilder();
            args.Append("-y -v warning -err_detect ignore_err");
            if (fpsHint > 0.0f)
            {
                args.Append(" -r ");
                args.Append(fpsHint.ToString("0.00", CultureInfo.InvariantCulture));
            }

            args.AppendFormat(
                CultureInfo.InvariantCulture,
                " -f {0} -i \"{1}\" -c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p -an",
                ffmpegDemuxFormat,
                inputElementaryPath);

            AppendMetadata(args, metadataTitle, metadataTimestamp);
            args.AppendFormat(" -movflags +faststart \"{0}\"", outputMp4Path);
            return args.ToString();
        }

        /// <summary>
        /// Adds title and creation_time metadata only when they are non-blank. Double quotes in the
        /// title become single quotes so the quoted argument stays intact, so Gate "A" becomes Gate
        /// 'A'.
        /// </summary>
        private static void AppendMetadata(StringBuilder args, string title, string timestamp)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                args.AppendFormat(" -metadata title=\"{0}\"", title.Replace("\"", "'"));
            }

            if (!string.IsNullOrWhiteSpace(timestamp))
            {
                args.AppendFormat(" -metadata creation_time=\"{0}\"", timestamp);
            }
        }

        /// <summary>
        /// Starts ffmpeg and captures its stderr and exit code into result. With
        /// verifySingleOutputFile on, any existing output file is deleted first, so the final
        /// existence and non-zero size check reflects only this run.
        /// </summary>
        private static bool RunFfmpeg(string ffmpegPath, string arguments, string outputMp4Path, ClipCopyUnwrapResult result, out string ffmpegStdErr, bool verifySingleOutputFile = true)
        {
            ffmpegStdErr = string.Empty;

            if (verifySingleOutputFile && !string.IsNullOrEmpty(outputMp4Path) && File.Exists(outputMp4Path))
            {
                File.Delete(outputMp4Path);
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true
            };

            // Errors starting the executable propagate to the caller from here.
            using (Process process = Process.Start(psi))
            {
                // Reading stderr to the end before WaitForExit keeps ffmpeg from blocking on a
                // full pipe; stdout is not redirected.
                ffmpegStdErr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                result.FfmpegExitCode = process.ExitCode;
            }

            if (verifySingleOutputFile)
                return result.FfmpegExitCode == 0 && File.Exists(outputMp4Path) && new FileInfo(outputMp4Path).Length > 0;

            return result.FfmpegExitCode == 0;
        }

        /// <summary>
        /// Decodes the first five video frames to the null muxer with error-level logging. The
        /// output passes only with exit code 0 and no stderr text at all, so any reported decode
        /// error fails it.
        /// </summary>
        private static bool ValidateOutput(string ffmpegPath, string outputMp4Path)
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = string.Format("-v error -i \"{0}\" -frames:v 5 -f null -", outputMp4Path),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true
            };

            using (Process process = Process.Start(psi))
            {
                string stdErr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 && string.IsNullOrWhiteSpace(stdErr);
            }
        }

        /// <summary>
        /// Collects the offset of every four-byte start code in [startOffset, endOffset). Searching
        /// again from found+1 finds each occurrence in turn, and the loop stops once fewer than
        /// five bytes remain before the end.
        /// </summary>
        private static List<int> FindRecordOffsets(byte[] inputBytes, int startOffset, int endOffset)
        {
            List<int> offsets = new List<int>();
            int searchOffset = startOffset;
            int effectiveEnd = Math.Min(inputBytes.Length, endOffset);

            while (searchOffset < effectiveEnd - FourByteStartCode.Length)
            {
                int found = FindPattern(inputBytes, FourByteStartCode, searchOffset, effectiveEnd);
                if (found < 0 || found >= effectiveEnd)
                    break;

                offsets.Add(found);
                searchOffset = found + 1;
            }

            return offsets;
        }

        /// <summary>
        /// Record-level filter on the two bytes after the start code. For H.264 only the NAL type
        /// in the first byte is checked, 1 to 12. For HEVC the second byte must be 0x01 or 0x02 and
        /// the first must be one of the listed values; everything else is dropped.
        /// </summary>
        private static bool IsAllowedVideoRecord(byte firstNalByte, byte secondNalByte, G2VideoCodecFamily codec)
        {
            if (codec == G2VideoCodecFamily.Avc)
            {
                int type = firstNalByte & 0x1F;
                return type >= 1 && type <= 12;
            }

            if (secondNalByte != 0x01 && secondNalByte != 0x02)
                return false;

            switch (firstNalByte)
            {
                case 0x02:
                case 0x26:
                case 0x40:
                case 0x42:
                case 0x44:
                case 0x46:
                case 0x4E:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the offset of the first four-byte start code whose following byte has the given
        /// H.264 type in its low five bits, or -1.
        /// </summary>
        private static int FindFirstAvcFourByteNal(byte[] inputBytes, int startOffset, int nalType)
        {
            int searchOffset = startOffset;
            while (searchOffset <= inputBytes.Length - 5)
            {
                // The search stops a byte short of the end, so a start code found always has its
                // NAL header byte after it.
                int found = FindPattern(inputBytes, FourByteStartCode, searchOffset, inputBytes.Length - 1);
                if (found < 0)
                    return -1;

                // A header byte of 0x67 gives 0x67 & 0x1F = 7 and so matches nalType 7.
                if ((inputBytes[found + 4] & 0x1F) == nalType)
                    return found;

                searchOffset = found + 1;
            }

            return -1;
        }

        private static int FindPattern(byte[] inputBytes, byte[] pattern)
        {
            return FindPattern(inputBytes, pattern, 0, inputBytes.Length);
        }

        private static int FindPattern(byte[] inputBytes, byte[] pattern, int startOffset)
        {
            return FindPattern(inputBytes, pattern, startOffset, inputBytes.Length);
        }

        /// <summary>
        /// Plain left-to-right scan returning the first index where the whole pattern fits before
        /// endOffset, clipped to the array length, or -1 when there is none; the cost grows with
        /// the range times the pattern length.
        /// </summary>
        private static int FindPattern(byte[] inputBytes, byte[] pattern, int startOffset, int endOffset)
        {
            int effectiveEnd = Math.Min(inputBytes.Length, endOffset);
            for (int i = startOffset; i <= effectiveEnd - pattern.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (inputBytes[i + j] != pattern[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Prefers "DisplayName - CameraName", so Lobby and Cam 3 give "Lobby - Cam 3". It then
        /// falls back to the display name alone, then to the camera name; a null camera name means
        /// no title is added.
        /// </summary>
        private static string ChooseMetadataTitle(G2FDbContainerInfo containerInfo)
        {
            if (containerInfo == null)
                return null;

            if (containerInfo.ExportMetadata != null)
            {
                if (!string.IsNullOrWhiteSpace(containerInfo.ExportMetadata.DisplayName) && !string.IsNullOrWhiteSpace(containerInfo.CameraName))
                    return containerInfo.ExportMetadata.DisplayName + " - " + containerInfo.CameraName;

                if (!string.IsNullOrWhiteSpace(containerInfo.ExportMetadata.DisplayName))
                    return containerInfo.ExportMetadata.DisplayName;
            }

            return containerInfo.CameraName;
        }

        /// <summary>
        /// Offset is the first zero of the start code and Length is 3 or 4, so the NAL unit begins
        /// at Offset + Length.
        /// </summary>
        private struct StartCodeInfo
        {
            public int Offset;
            public int Length;
        }

        /// <summary>
        /// Returns without writing when no report path is set; otherwise overwrites the file with
        /// UTF-8 text holding the result counters and message, plus the parser's details and
        /// per-GOP metadata when container info is given. Every return path of Run and RunJpeg ends
        /// with a call to it, directly or inside TryExtractElementaryStream.
        /// </summary>
        private static void WriteReport(ClipCopyUnwrapResult result, G2FDbContainerInfo containerInfo)
        {
            if (string.IsNullOrWhiteSpace(result.ReportPath))
                return;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ClipCopy Unwrap Report");
            sb.AppendLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Success: " + result.Success.ToString());
            sb.AppendLine("Input: " + (result.InputPath ?? string.Empty));
            sb.AppendLine("Elementary stream: " + (result.HevcOutputPath ?? string.Empty));
            sb.AppendLine("Detected codec: " + result.DetectedVideoCodecFamily.ToString());
            sb.AppendLine("MP4: " + (result.Mp4OutputPath ?? string.Empty));
            sb.AppendLine("Selected NAL units: " + result.SelectedNalUnitCount.ToString());
            sb.AppendLine("Normalized NAL units: " + result.NormalizedNalUnitCount.ToString());
            sb.AppendLine("Rejected NAL units: " + result.RejectedNalUnitCount.ToString());
            sb.AppendLine("HEVC bytes written: " + result.HevcBytesWritten.ToString());
            sb.AppendLine("Skipped meta tags: " + result.SkippedMetaTagCount.ToString());
            sb.AppendLine("Requested video mode: " + result.RequestedVideoMode.ToString());
            sb.AppendLine("Applied video mode: " + result.AppliedVideoMode.ToString());
            sb.AppendLine("ffmpeg exit code: " + result.FfmpegExitCode.ToString());
            sb.AppendLine("Message:");
            sb.AppendLine(result.Message ?? string.Empty);
            sb.AppendLine();

            if (containerInfo != null)
            {
                sb.AppendLine("G2FDb Container Info");
                sb.AppendLine("  valid: " + containerInfo.Valid.ToString());
                sb.AppendLine("  video-codec-family: " + containerInfo.VideoCodecFamily.ToString());
                sb.AppendLine("  parser-path: " + (containerInfo.ParserPathUsed ?? "(none)"));
                sb.AppendLine("  video-start-marker: " + (containerInfo.VideoStartMarkerType ?? "(none)"));
                sb.AppendLine("  camera: " + (containerInfo.CameraName ?? "(unknown)"));
                sb.AppendLine("  product: " + (containerInfo.ProductName ?? "(unknown)"));
                sb.AppendLine("  display-name: " + (containerInfo.ExportDisplayName ?? "(unknown)"));
                sb.AppendLine("  frame-rate: " + containerInfo.FrameRate.ToString("F1"));
                sb.AppendLine("  gop-count: " + containerInfo.GopCount.ToString());
                sb.AppendLine("  aud-count: " + containerInfo.AudCount.ToString());
                // Offsets are printed with at least six hex digits, so 0x120 appears as 0x000120.
                sb.AppendLine("  first-video-offset: 0x" + containerInfo.FirstVideoOffset.ToString("X6"));
                sb.AppendLine("  video-data-end: 0x" + containerInfo.VideoDataEnd.ToString("X6"));
                sb.AppendLine("  per-frame-meta-tag: " + containerInfo.PerFrameMetaTagSize);
                if (containerInfo.TimestampUtc != default(DateTime))
                {
                    sb.AppendLine("  timestamp: " + containerInfo.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
                }

                if (containerInfo.ExportMetadata != null)
                {
                    sb.AppendLine("  export-metadata-structured: " + containerInfo.ExportMetadata.IsStructured.ToString());
                    sb.AppendLine("  export-oem: " + (containerInfo.ExportMetadata.Oem ?? "(unknown)"));
                    sb.AppendLine("  export-package-code: " + (containerInfo.ExportMetadata.PackageCode.HasValue ? containerInfo.ExportMetadata.PackageCode.Value.ToString() : "(unknown)"));
                    sb.AppendLine("  export-device-count: " + (containerInfo.ExportMetadata.DeviceCount.HasValue ? containerInfo.ExportMetadata.DeviceCount.Value.ToString() : "(unknown)"));
                }

                if (containerInfo.GopMetadataBlocks != null && containerInfo.GopMetadataBlocks.Length > 0)
                {
                    sb.AppendLine("  gop-metadata:");
                    for (int i = 0; i < containerInfo.GopMetadataBlocks.Length; i++)
                    {
                        G2GopMetadataBlock block = containerInfo.GopMetadataBlocks[i];
                        sb.AppendLine(string.Format(
                            "    - gop[{0}] metadata=0x{1:X6}, aud=0x{2:X6}, vps=0x{3:X6}, fps={4}",
                            block.Index,
                            block.MetadataStartOffset,
                            block.AudOffset,
                            block.VpsOffset,
                            block.FrameRate.HasValue ? block.FrameRate.Value.ToString("0.###", CultureInfo.InvariantCulture) : "(unknown)"));
                    }
                }

                sb.AppendLine("  parse-message: " + (containerInfo.ParseMessage ?? "(none)"));
            }

            File.WriteAllText(result.ReportPath, sb.ToString(), Encoding.UTF8);
        }
    }
}
