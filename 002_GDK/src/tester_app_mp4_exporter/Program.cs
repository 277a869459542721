/*
 * Entry point of the tester. It parses arguments, initialises the GDK, then hands off to one
 * service chosen by ProbeMode and turns its outcome into the process exit code. A parse error
 * prints the message to standard error and the usage to standard output, then exits with 2.
 * Services write their text to the console and exit with 0 on success and 1 on failure, except
 * route probe, which always exits with 0.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
namespace tester_app_mp4_exporter
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Environment.Exit ends the process with this code even if other foreground threads
            // are still running, so the return below is not reached.
            int exitCode = Execute(args);
            Environment.Exit(exitCode);
            return exitCode;
        }

        private static int Execute(string[] args)
        {
            ExportCliOptions options;
            string parseError;
            // Parsing comes first, so a bad command line exits before the GDK is initialised.
            if (!ExportCliOptions.TryParse(args, out options, out parseError))
            {
                Console.Error.WriteLine(parseError);
                Console.Error.WriteLine();
                PrintUsage();
                return 2;
            }
            // Runs for every mode that passed parsing, including the local-file unwrap and inspect
            // modes, and before any service object is created.
            GDK.g2main.app_initialize(GDK.G2LANGUAGE.ID.ENGLISH);
            if (options.Mode == ProbeMode.RouteProbe)
            {
                RouteProbeService service = new RouteProbeService();
                // Route probe returns 0 whatever its report says; no success flag is read.
                Console.WriteLine(service.Run(options));
                return 0;
            }

            if (options.Mode == ProbeMode.LegacyProbe)
            {
                // Success is read inside the using block, before the service is disposed on
                // return.
                using (LegacyExportProbeService legacyService = new LegacyExportProbeService())
                {
                    Console.WriteLine(legacyService.Run(options));
                    return legacyService.Success ? 0 : 1;
                }
            }

            if (options.Mode == ProbeMode.ClipCopyProbe)
            {
                using (G2ClipCopyProbeService clipCopyService = new G2ClipCopyProbeService())
                {
                    Console.WriteLine(clipCopyService.Run(options));
                    return clipCopyService.Success ? 0 : 1;
                }
            }

            if (options.Mode == ProbeMode.UnwrapClipCopy)
            {
                ClipCopyUnwrapService unwrapService = new ClipCopyUnwrapService();
                // Optional paths not given on the command line arrive here as null. VideoMode has
                // the enum's default value when --video-mode is absent.
                ClipCopyUnwrapResult unwrapResult = unwrapService.Run(
                    options.InputPath,
                    options.OutputPath,
                    options.HevcOutputPath,
                    options.ReportPath,
                    options.FfmpegPath,
                    options.VideoMode);
                Console.WriteLine(unwrapResult.Message);
                Console.WriteLine("HEVC: " + unwrapResult.HevcOutputPath);
                Console.WriteLine("MP4: " + unwrapResult.Mp4OutputPath);
                Console.WriteLine("Video mode: " + unwrapResult.AppliedVideoMode);
                Console.WriteLine("Selected NAL units: " + unwrapResult.SelectedNalUnitCount);
                // The exit code follows the service's own Success flag, not the printed message.
                return unwrapResult.Success ? 0 : 1;
            }

            if (options.Mode == ProbeMode.ClipCopyToMp4)
            {
                ClipCopyToMp4Service service = new ClipCopyToMp4Service();
                Console.WriteLine(service.Run(options));
                return service.Success ? 0 : 1;
            }

            if (options.Mode == ProbeMode.ClipCopyToMp4V2)
            {
                // FfprobePath has no initializer, and FfmpegPath can arrive as whitespace because
                // RequireValue rejects only null, empty and '--' values. Both fall back to bare
                // tool names here, for the MP4 and JPEG forms of V2 alike.
                if (string.IsNullOrWhiteSpace(options.FfmpegPath))
                    options.FfmpegPath = "ffmpeg";
                if (string.IsNullOrWhiteSpace(options.FfprobePath))
                    options.FfprobePath = "ffprobe";
                ClipCopyToMp4V2Service service = new ClipCopyToMp4V2Service();
                Console.WriteLine(service.Run(options));
                return service.Success ? 0 : 1;
            }

            // Local file only, like unwrap. The inspection writes the text; the header parse
            // decides the exit code, as in the V2 service's inspect stage.
            if (options.Mode == ProbeMode.InspectClipCopy)
            {
                Console.WriteLine(new G2FDbInspectionService().Run(options.InputPath, options.ReportPath));
                // A fresh parser reads the input a second time, after the inspection has already
                // printed its text.
                return new G2FDbHeaderParser().Parse(options.InputPath).Valid ? 0 : 1;
            }
            // Export is the fallback for every Mode not handled above.
            Mp4ExportService exportService = new Mp4ExportService(new GdkSearchFrameSource(), new PrototypeMp4WorkPackageWriter());
            ExportResult result = exportService.Run(options.ToRequest());
            Console.WriteLine(result.ToDisplayString());
            return result.Success ? 0 : 1;
        }

        /// <summary>
        /// Static help text written to standard output. It is not generated from the TryParse
        /// switch, so flags and defaults here must be kept in step with it by hand.
        /// </summary>
        private static void PrintUsage()
        {
            Console.WriteLine("tester_app_mp4_exporter");
            Console.WriteLine("  --mode <export|route-probe|legacy-probe|clipcopy-probe|unwrap-clipcopy|clipcopy-to-mp4|clipcopy-to-mp4-v2|clipcopy-to-jpeg-v2|inspect-clipcopy> default: export");
            Console.WriteLine("  --host <ip-or-hostname>");
            Console.WriteLine("  --port <search-port>              default: 8016");
            Console.WriteLine("  --user <username>");
            Console.WriteLine("  --password <password>");
            Console.WriteLine("  --no-port-unity                   default: port unity enabled");
            Console.WriteLine("  --timeout-seconds <seconds>       default: 180");
            Console.WriteLine("  --ffmpeg <path>                   default: ffmpeg");
            Console.WriteLine("  --video-mode <auto|copy|reencode> default: auto");
            Console.WriteLine();
            Console.WriteLine("Export mode arguments:");
            Console.WriteLine("  --camera <zero-based-channel>");
            Console.WriteLine("  --from <yyyy-MM-ddTHH:mm:ss>");
            Console.WriteLine("  --to <yyyy-MM-ddTHH:mm:ss>");
            Console.WriteLine("  --output <target-mp4-path>");
            Console.WriteLine();
            Console.WriteLine("Route probe mode arguments:");
            Console.WriteLine("  --report <target-report-path>     optional");
            Console.WriteLine("  --desktop-gdk <path>              optional override");
            Console.WriteLine("  --ios-framework <path>            optional override");
            Console.WriteLine("  --android-lib <path>              optional override");
            Console.WriteLine();
            Console.WriteLine("Legacy probe mode arguments:");
            Console.WriteLine("  --camera <zero-based-channel>");
            Console.WriteLine("  --from <yyyy-MM-ddTHH:mm:ss>");
            Console.WriteLine("  --to <yyyy-MM-ddTHH:mm:ss>");
            Console.WriteLine("  --output <target-playerless-clipcopy-path>");
            Console.WriteLine("  --report <target-report-path>     optional");
            Console.WriteLine();
            Console.WriteLine("Clipcopy probe mode arguments:");
            Console.WriteLine("  --camera <zero-based-channel>");
            Console.WriteLine("  --from <yyyy-MM-ddTHH:mm:ss>");
            Console.WriteLine("  --to <yyyy-MM-ddTHH:mm:ss>");
            Console.WriteLine("  --output <target-playerless-clipcopy-path>");
            Console.WriteLine("  --report <target-report-path>     optional");
            Console.WriteLine();
            Console.WriteLine("Unwrap clipcopy mode arguments:");
            Console.WriteLine("  --input <source-playerless-clipcopy-path>");
            Console.WriteLine("  --output <target-mp4-path>");
            Console.WriteLine("  --hevc-output <target-hevc-path>  optional");
            Console.WriteLine("  --report <target-report-path>     optional");
            Console.WriteLine("  --video-mode <auto|copy|reencode> optional");
            Console.WriteLine();
            Console.WriteLine("Clipcopy to MP4 mode arguments:");
            Console.WriteLine("  --camera <zero-based-channel>");
            Console.WriteLine("  --from <yyyy-MM-ddTHH:mm:ss>");
            Console.WriteLine("  --to <yyyy-MM-ddTHH:mm:ss>");
            Console.WriteLine("  --output <target-mp4-path>");
            Console.WriteLine("  --hevc-output <target-hevc-path>  optional");
            Console.WriteLine("  --report <target-report-path>     optional");
            Console.WriteLine("  --video-mode <auto|copy|reencode> optional");
            Console.WriteLine();
            Console.WriteLine("Current prototype status:");
            Console.WriteLine("  Captures recorded frames from GDK search_g2 and writes a work package.");
            Console.WriteLine("  The actual MP4 mux/encode layer is not wired in yet.");
            Console.WriteLine("  Route probe mode connects to the NVR and correlates public GDK caps with mobile SDK binary signatures.");
            Console.WriteLine("  Legacy probe mode exercises old g2_search minibank support and downloads a playerless clipcopy artifact.");
            Console.WriteLine("  Clipcopy probe mode uses search_g2 saver callbacks to fetch a playerless clipcopy artifact.");
            Console.WriteLine("  Unwrap clipcopy mode heuristically extracts HEVC from a playerless clipcopy artifact and muxes it into MP4.");
            Console.WriteLine("  Clipcopy to MP4 mode chains a search_g2 playerless download with the local HEVC-to-MP4 unwrap path.");
        }
    }
}
