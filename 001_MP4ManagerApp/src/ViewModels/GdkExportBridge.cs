using System;
using System.Globalization;
using System.IO;
using MP4Manager.App.Services;
using tester_app_mp4_exporter;

namespace MP4Manager.App.ViewModels
{
    /// <summary>
    /// Joins the app to the exporter's parser-first pipeline: NVR exports run through
    /// ClipCopyToMp4V2Service, local clips through ClipCopyUnwrapService. The services report
    /// progress on Console, which the callers redirect into their logs.
    /// </summary>
    internal static class GdkExportBridge
    {
        private static readonly object GdkLock = new object();
        private static bool _gdkInitialized;

        /// <summary>
        /// Runs the command line when its --mode is clipcopy-to-mp4-v2 or clipcopy-to-jpeg-v2 and
        /// returns true; any other command line returns false and leaves the app to start
        /// normally. Exit codes are the exporter's: 0 success, 1 failed run, 2 bad arguments.
        /// </summary>
        public static bool TryRunClipCopyV2Cli(string[] args, out int exitCode)
        {
            exitCode = 0;
            string mode = null;
            // As in ExportCliOptions.TryParse, the last --mode wins.
            for (int index = 0; index + 1 < args.Length; index++)
            {
                if (args[index] == "--mode")
                    mode = args[index + 1];
            }

            if (!string.Equals(mode, "clipcopy-to-mp4-v2", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(mode, "clipcopy-to-jpeg-v2", StringComparison.OrdinalIgnoreCase))
                return false;

            ExportCliOptions options;
            string parseError;
            if (!ExportCliOptions.TryParse(args, out options, out parseError))
            {
                Console.Error.WriteLine(parseError);
                exitCode = 2;
                return true;
            }

            try
            {
                EnsureGdkInitialized();
                // "ffmpeg" is the parser's default, so only a path given with --ffmpeg overrides
                // the app's own lookup.
                if (string.IsNullOrWhiteSpace(options.FfmpegPath) || options.FfmpegPath == "ffmpeg")
                    options.FfmpegPath = FfmpegOverlayService.ResolveFfmpegExecutable();
                if (string.IsNullOrWhiteSpace(options.FfprobePath))
                    options.FfprobePath = FfmpegOverlayService.ResolveFfprobeExecutable();
                ClipCopyToMp4V2Service service = new ClipCopyToMp4V2Service();
                Console.WriteLine(service.Run(options));
                exitCode = service.Success ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                exitCode = 1;
            }

            return true;
        }

        /// <summary>
        /// Exports the span to an MP4 at outputPath (the scheduler and the MP4 export).
        /// </summary>
        public static void RunExport(
            string host,
            string port,
            string user,
            string password,
            int camera,
            string fromTime,
            string toTime,
            string outputPath,
            out string resultMessage,
            out bool success)
        {
            RunExport(host, port, user, password, camera, fromTime, toTime, outputPath,
                ExportOutputFormat.Mp4, null, JpegQualityPreset.Medium, null, null, null,
                null, null, null, null, null, 0f,
                out resultMessage, out success);
        }

        /// <summary>
        /// Exports the span as MP4 or as a JPEG sequence into jpegOutputDirectory. The aggregate
        /// report is written beside the output with a .txt extension and the stage reports as
        /// .clipcopy.txt, .inspect.txt and .unwrap.txt, the names the app's cleanup removes. Never
        /// throws: a failure comes back as success false with the reason in resultMessage.
        /// </summary>
        public static void RunExport(
            string host,
            string port,
            string user,
            string password,
            int camera,
            string fromTime,
            string toTime,
            string outputPath,
            ExportOutputFormat outputFormat,
            string jpegOutputDirectory,
            JpegQualityPreset jpegQuality,
            string deviceId,
            DateTime? clipStartUtc,
            string appVersionLabel,
            string jpegOverlayDrawtextChain,
            string nvrLabel,
            string jpegOverlayImagePath,
            string jpegOverlayFilterComplexGraph,
            string jpegOverlayMapLabel,
            float jpegOverlayImageLoopFramerate,
            out string resultMessage,
            out bool success)
        {
            resultMessage = null;
            success = false;
            try
            {
                ushort parsedPort;
                if (!ushort.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPort))
                {
                    resultMessage = "Invalid port: " + port;
                    return;
                }

                DateTime from;
                DateTime to;
                if (!TryParseTime(fromTime, out from) || !TryParseTime(toTime, out to))
                {
                    resultMessage = "Invalid time range (yyyy-MM-ddTHH:mm:ss): " + fromTime + " to " + toTime;
                    return;
                }

                ExportCliOptions options = new ExportCliOptions();
                options.Mode = ProbeMode.ClipCopyToMp4V2;
                options.Host = host;
                options.Port = parsedPort;
                options.User = user;
                options.Password = password;
                options.Camera = camera;
                options.From = from;
                options.To = to;
                options.OutputPath = outputPath;
                options.ReportPath = Path.ChangeExtension(outputPath, ".txt");
                options.FfmpegPath = FfmpegOverlayService.ResolveFfmpegExecutable();
                options.FfprobePath = FfmpegOverlayService.ResolveFfprobeExecutable();
                options.OutputFormat = outputFormat;
                options.JpegOutputDirectory = jpegOutputDirectory;
                options.JpegQuality = jpegQuality;
                options.OverlayDeviceId = deviceId;
                options.ClipStartUtcForMetadata = clipStartUtc;
                options.ApplicationVersionLabel = appVersionLabel;
                options.JpegOverlayDrawtextChain = jpegOverlayDrawtextChain;
                options.NvrLabelForReport = nvrLabel;
                options.JpegOverlayImagePath = jpegOverlayImagePath;
                options.JpegOverlayFilterComplexGraph = jpegOverlayFilterComplexGraph;
                options.JpegOverlayMapLabel = jpegOverlayMapLabel;
                options.JpegOverlayImageLoopFramerate = jpegOverlayImageLoopFramerate;

                Console.WriteLine("[bridge] " + (outputFormat == ExportOutputFormat.JpegSequence ? "clipcopy-to-jpeg-v2" : "clipcopy-to-mp4-v2") +
                    ": " + host + ":" + parsedPort + " camera " + camera + ", " + fromTime + " to " + toTime);
                EnsureGdkInitialized();
                ClipCopyToMp4V2Service service = new ClipCopyToMp4V2Service();
                resultMessage = service.Run(options);
                success = service.Success;
                Console.WriteLine("[bridge] done, success=" + success);
            }
            catch (Exception ex)
            {
                resultMessage = "Export error: " + ex.Message;
                success = false;
            }
        }

        /// <summary>
        /// Unwraps a local clip file to an MP4; the elementary stream lands beside the MP4 and the
        /// unwrap report at logPath.
        /// </summary>
        public static void RunUnwrap(string inputPath, string outputMp4Path, string logPath, out bool success, out string message)
        {
            EnsureGdkInitialized();
            Console.WriteLine("[bridge] unwrap " + inputPath + " -> " + outputMp4Path);
            ClipCopyUnwrapResult result = new ClipCopyUnwrapService().Run(
                inputPath,
                outputMp4Path,
                null,
                logPath,
                FfmpegOverlayService.ResolveFfmpegExecutable(),
                Mp4VideoMode.Auto);
            success = result.Success;
            message = result.Message;
        }

        /// <summary>
        /// Unwraps a local clip file to a JPEG sequence in jpegOutputDirectory. tempBasePath names
        /// the intermediate elementary stream and report (its folder is the caller's temp
        /// session). Overlays are passed as the V2 service passes them: a filter_complex graph
        /// replaces the drawtext chain and brings the watermark image.
        /// </summary>
        public static void RunUnwrapJpeg(
            string inputPath,
            string jpegOutputDirectory,
            string tempBasePath,
            JpegQualityPreset quality,
            string overlayDrawtextChain,
            string nvrLabel,
            string overlayImagePath,
            string overlayFilterComplexGraph,
            string overlayMapLabel,
            float overlayImageLoopFramerate,
            out bool success,
            out string message)
        {
            EnsureGdkInitialized();
            Console.WriteLine("[bridge] unwrap " + inputPath + " -> JPEG " + jpegOutputDirectory);
            ClipCopyUnwrapService.JpegExportRequest request = new ClipCopyUnwrapService.JpegExportRequest
            {
                InputPath = inputPath,
                JpegOutputDirectory = jpegOutputDirectory,
                HevcOutputPath = Path.ChangeExtension(tempBasePath, ".hevc"),
                ReportPath = Path.ChangeExtension(tempBasePath, ".unwrap.txt"),
                FfmpegPath = FfmpegOverlayService.ResolveFfmpegExecutable(),
                FfprobePath = FfmpegOverlayService.ResolveFfprobeExecutable(),
                Quality = quality,
                OverlayDrawtextChain = overlayDrawtextChain,
                DeviceId = string.Empty,
                WriteExif = true,
                NvrLabel = nvrLabel
            };
            if (!string.IsNullOrEmpty(overlayFilterComplexGraph))
            {
                request.VideoFilter = overlayFilterComplexGraph;
                request.UseFilterComplex = true;
                request.MapLabel = overlayMapLabel;
                request.OverlayDrawtextChain = null;
                request.OverlayImagePath = overlayImagePath;
                request.OverlayImageLoopFramerate = overlayImageLoopFramerate;
            }

            ClipCopyUnwrapResult result = new ClipCopyUnwrapService().RunJpeg(request);
            success = result.Success;
            message = result.Message;
        }

        /// <summary>
        /// The GDK is started once per process, before the first service that uses it.
        /// </summary>
        private static void EnsureGdkInitialized()
        {
            lock (GdkLock)
            {
                if (_gdkInitialized)
                    return;
                GDK.g2main.app_initialize(GDK.G2LANGUAGE.ID.ENGLISH);
                _gdkInitialized = true;
            }
        }

        /// <summary>
        /// The app's range text, local time, as the exporter's --from and --to take it.
        /// </summary>
        private static bool TryParseTime(string value, out DateTime result)
        {
            return DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out result);
        }
    }
}
