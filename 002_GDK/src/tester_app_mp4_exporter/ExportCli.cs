/*
 * Turns command-line arguments into an ExportCliOptions and checks the values each mode requires.
 * It also defines the plain data classes the exporter passes between stages. TryParse walks the
 * arguments once, and each flag that takes a value reads the following token through RequireValue.
 * The first bad token or missing requirement ends parsing with a message. ToRequest narrows the
 * parsed options to an ExportRequest. ExportResult and the summary classes carry counts and device
 * details back out.
 */
using System;
using System.Globalization;
namespace tester_app_mp4_exporter
{
    /// <summary>
    /// Mutable option bag filled by TryParse. Fields with initializers hold the values used when
    /// their flag is absent. Camera's -1 and the default DateTime of From and To mark a value as
    /// not given.
    /// </summary>
    internal sealed class ExportCliOptions
    {
        public ProbeMode Mode;
        public string Host;
        public ushort Port = 8016;
        public string User;
        public string Password;
        public int Camera = -1;
        public DateTime From;
        public DateTime To;
        public string OutputPath;
        public string InputPath;
        public string HevcOutputPath;
        public Mp4VideoMode VideoMode;
        /// <summary>
        /// Stays true unless --no-port-unity appears; no flag sets it back to true.
        /// </summary>
        public bool PortUnity = true;
        public int TimeoutSeconds = 180;
        public string ReportPath;
        public ExportOutputFormat OutputFormat;
        public string JpegOutputDirectory;
        public JpegQualityPreset JpegQuality;
        public float? JpegFpsHint;
        public string JpegReportPath;
        public string OverlayDeviceId;
        public DateTime? ClipStartUtcForMetadata;
        public string ApplicationVersionLabel;
        public string FfprobePath;
        public string JpegVideoFilter;
        public bool JpegUseFilterComplex;
        public string JpegMapLabel;
        public string JpegOverlayDrawtextChain;
        public string JpegOverlayImagePath;
        public string JpegOverlayFilterComplexGraph;
        public string JpegOverlayMapLabel;
        public float JpegOverlayImageLoopFramerate;
        public string NvrLabelForReport;
        public string FfmpegPath = "ffmpeg";
        public string DesktopGdkPath = @"E:\ISS GDK\6.6.1\bin\G2ClientGDKx86.dll";
        public string IosFrameworkPath = @"E:\IDIS MOBILE APP\IDIS_SDK-IOS\R2FrameworkSDK 2\frameworks\R2FrameworkSDK.xcframework\ios-arm64\R2FrameworkSDK.framework\R2FrameworkSDK";
        public string AndroidNativeLibraryPath = @"E:\ISS GDK\6.6.1\temp\redx_aar_unpack\jni\arm64-v8a\libREDX_jni.so";

        public bool JpegSinglePassOverlays = true;

        /// <summary>
        /// Copies only the connection, camera, time range, output and port-unity settings. Port
        /// becomes SearchPort, and TimeoutSeconds becomes a TimeSpan, so the default 180 gives
        /// three minutes. Mode, tool paths and JPEG settings are not carried over.
        /// </summary>
        public ExportRequest ToRequest()
        {
            return new ExportRequest
            {
                Host = Host,
                SearchPort = Port,
                Username = User,
                Password = Password,
                Camera = Camera,
                From = From,
                To = To,
                OutputPath = OutputPath,
                PortUnity = PortUnity,
                CompletionTimeout = TimeSpan.FromSeconds(TimeoutSeconds)
            };
        }

        /// <summary>
        /// Returns false with a message at the first unknown flag, missing value, unparsable value
        /// or missing required argument. On failure, options is still assigned but only partly
        /// filled. Flags may come in any order, and a repeated flag overwrites the earlier one, so
        /// '--port 1 --port 2' leaves 2.
        /// </summary>
        public static bool TryParse(string[] args, out ExportCliOptions options, out string error)
        {
            options = new ExportCliOptions();
            error = null;

            for (int index = 0; index < args.Length; index++)
            {
                string arg = args[index];
                // Looks one token ahead for flags that take a value. At the last argument the
                // value is null, which RequireValue reports as missing.
                string value = index + 1 < args.Length ? args[index + 1] : null;
                switch (arg)
                {
                    // Mode names compare case-insensitively, so 'EXPORT' and 'export' both select
                    // ProbeMode.Export.
                    case "--mode":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        if (string.Equals(value, "export", StringComparison.OrdinalIgnoreCase))
                        {
                            options.Mode = ProbeMode.Export;
                        }
                        else if (string.Equals(value, "route-probe", StringComparison.OrdinalIgnoreCase))
                        {
                            options.Mode = ProbeMode.RouteProbe;
                        }
                        else if (string.Equals(value, "legacy-probe", StringComparison.OrdinalIgnoreCase))
                        {
                            options.Mode = ProbeMode.LegacyProbe;
                        }
                        else if (string.Equals(value, "clipcopy-probe", StringComparison.OrdinalIgnoreCase))
                        {
                            options.Mode = ProbeMode.ClipCopyProbe;
                        }
                        else if (string.Equals(value, "unwrap-clipcopy", StringComparison.OrdinalIgnoreCase))
                        {
                            options.Mode = ProbeMode.UnwrapClipCopy;
                        }
                        else if (string.Equals(value, "clipcopy-to-mp4", StringComparison.OrdinalIgnoreCase))
                        {
                            options.Mode = ProbeMode.ClipCopyToMp4;
                        }
                        else if (string.Equals(value, "clipcopy-to-mp4-v2", StringComparison.OrdinalIgnoreCase))
                        {
                            options.Mode = ProbeMode.ClipCopyToMp4V2;
                        }
                        else if (string.Equals(value, "clipcopy-to-jpeg-v2", StringComparison.OrdinalIgnoreCase))
                        {
                            // The JPEG name reuses the V2 mode and differs only in OutputFormat. A
                            // later --mode in the same arguments changes Mode but leaves
                            // OutputFormat as JpegSequence.
                            options.Mode = ProbeMode.ClipCopyToMp4V2;
                            options.OutputFormat = ExportOutputFormat.JpegSequence;
                        }
                        else if (string.Equals(value, "inspect-clipcopy", StringComparison.OrdinalIgnoreCase))
                        {
                            options.Mode = ProbeMode.InspectClipCopy;
                        }
                        else
                        {
                            error = "Invalid --mode value. Use export, route-probe, legacy-probe, clipcopy-probe, unwrap-clipcopy, clipcopy-to-mp4, clipcopy-to-mp4-v2, clipcopy-to-jpeg-v2 or inspect-clipcopy.";
                            return false;
                        }

                        // Skips the value just read so the loop's own increment lands on the next
                        // flag. Without this step in a value-taking case, the value would be read
                        // as an unknown argument.
                        index++;
                        break;
                    case "--host":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.Host = value;
                        index++;
                        break;
                    case "--port":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        ushort parsedPort;
                        // Parsing into ushort limits the port to 0 through 65535, so '70000' or
                        // '-1' fails here.
                        if (!ushort.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPort))
                        {
                            error = "Invalid --port value.";
                            return false;
                        }

                        options.Port = parsedPort;
                        index++;
                        break;
                    case "--user":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.User = value;
                        index++;
                        break;
                    case "--password":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.Password = value;
                        index++;
                        break;
                    case "--camera":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        int parsedCamera;
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedCamera))
                        {
                            error = "Invalid --camera value.";
                            return false;
                        }

                        // No range check happens here. '--camera -1' parses, passes RequireValue
                        // because it has only one dash, and then fails later as a missing camera.
                        options.Camera = parsedCamera;
                        index++;
                        break;
                    case "--from":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        // TryParseTime writes straight into the field; on failure parsing stops,
                        // so the partial value is never used.
                        if (!TryParseTime(value, out options.From))
                        {
                            error = "Invalid --from value. Use yyyy-MM-ddTHH:mm:ss.";
                            return false;
                        }

                        index++;
                        break;
                    case "--to":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        if (!TryParseTime(value, out options.To))
                        {
                            error = "Invalid --to value. Use yyyy-MM-ddTHH:mm:ss.";
                            return false;
                        }

                        index++;
                        break;
                    case "--output":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.OutputPath = value;
                        index++;
                        break;
                    case "--input":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.InputPath = value;
                        index++;
                        break;
                    case "--hevc-output":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.HevcOutputPath = value;
                        index++;
                        break;
                    case "--report":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.ReportPath = value;
                        index++;
                        break;
                    case "--video-mode":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase))
                        {
                            options.VideoMode = Mp4VideoMode.Auto;
                        }
                        else if (string.Equals(value, "copy", StringComparison.OrdinalIgnoreCase))
                        {
                            options.VideoMode = Mp4VideoMode.Copy;
                        }
                        else if (string.Equals(value, "reencode", StringComparison.OrdinalIgnoreCase))
                        {
                            options.VideoMode = Mp4VideoMode.Reencode;
                        }
                        else
                        {
                            error = "Invalid --video-mode value. Use auto, copy or reencode.";
                            return false;
                        }

                        index++;
                        break;
                    case "--ffmpeg":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.FfmpegPath = value;
                        index++;
                        break;
                    case "--ffprobe":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }
                        options.FfprobePath = value;
                        index++;
                        break;
                    case "--jpeg-output-dir":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.JpegOutputDirectory = value;
                        index++;
                        break;
                    // This is the only flag without a value. It does not advance index, so the
                    // next token is read as a flag.
                    case "--no-port-unity":
                        options.PortUnity = false;
                        break;
                    case "--timeout-seconds":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        int parsedTimeout;
                        // Zero, negative and non-numeric timeouts are all rejected, so a timeout
                        // taken from the command line is always positive.
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedTimeout) || parsedTimeout <= 0)
                        {
                            error = "Invalid --timeout-seconds value.";
                            return false;
                        }

                        options.TimeoutSeconds = parsedTimeout;
                        index++;
                        break;
                    case "--desktop-gdk":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.DesktopGdkPath = value;
                        index++;
                        break;
                    case "--ios-framework":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.IosFrameworkPath = value;
                        index++;
                        break;
                    case "--android-lib":
                        if (!RequireValue(arg, value, out error))
                        {
                            return false;
                        }

                        options.AndroidNativeLibraryPath = value;
                        index++;
                        break;
                    // Any unrecognised token stops parsing. That includes a stray value after a
                    // flag that takes none, as in '--no-port-unity yes'.
                    default:
                        error = string.Format("Unknown argument: {0}", arg);
                        return false;
                }
            }

            // Mode-specific checks follow, and each early return skips the general checks below.
            // Route probe needs only a host and user; no mode requires a password.
            if (options.Mode == ProbeMode.RouteProbe)
            {
                if (string.IsNullOrWhiteSpace(options.Host))
                {
                    error = "Missing required argument: --host";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(options.User))
                {
                    error = "Missing required argument: --user";
                    return false;
                }

                return true;
            }

            // Unwrap works on a local file, so host, user, camera and time range are not required.
            if (options.Mode == ProbeMode.UnwrapClipCopy)
            {
                if (string.IsNullOrWhiteSpace(options.InputPath))
                {
                    error = "Missing required argument: --input";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(options.OutputPath))
                {
                    error = "Missing required argument: --output";
                    return false;
                }

                return true;
            }

            // Inspection needs only the input file; --output is not checked for this mode.
            if (options.Mode == ProbeMode.InspectClipCopy)
            {
                if (string.IsNullOrWhiteSpace(options.InputPath))
                {
                    error = "Missing required argument: --input";
                    return false;
                }

                return true;
            }

            // Every remaining mode, including whatever Mode holds when --mode is absent, needs a
            // host and user.
            if (string.IsNullOrWhiteSpace(options.Host))
            {
                error = "Missing required argument: --host";
                return false;
            }

            if (string.IsNullOrWhiteSpace(options.User))
            {
                error = "Missing required argument: --user";
                return false;
            }

            // The four download modes get the same camera, range and output checks as the else
            // branch. The JPEG form of V2 adds one more check.
            if (options.Mode == ProbeMode.LegacyProbe ||
                options.Mode == ProbeMode.ClipCopyProbe ||
                options.Mode == ProbeMode.ClipCopyToMp4 ||
                options.Mode == ProbeMode.ClipCopyToMp4V2)
            {
                // -1 is the unset marker, so any negative camera counts as missing.
                if (options.Camera < 0)
                {
                    error = "Missing required argument: --camera";
                    return false;
                }

                // DateTime.MinValue is the field default and stands for 'not given'. A --from that
                // parses to the earliest representable time is therefore also treated as missing,
                // because equality compares ticks only.
                if (options.From == DateTime.MinValue)
                {
                    error = "Missing required argument: --from";
                    return false;
                }

                if (options.To == DateTime.MinValue)
                {
                    error = "Missing required argument: --to";
                    return false;
                }

                // Equal times fail as well, so with the format's one-second resolution the range
                // must span at least one second.
                if (options.To <= options.From)
                {
                    error = "--to must be later than --from.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(options.OutputPath))
                {
                    error = "Missing required argument: --output";
                    return false;
                }

                // Only the JPEG form of V2 needs --jpeg-output-dir; the MP4 form of V2 does not
                // check it.
                if (options.Mode == ProbeMode.ClipCopyToMp4V2 &&
                    options.OutputFormat == ExportOutputFormat.JpegSequence &&
                    string.IsNullOrWhiteSpace(options.JpegOutputDirectory))
                {
                    error = "Missing required argument: --jpeg-output-dir";
                    return false;
                }
            }
            else
            {
                // Reached for Export and any mode not listed above. It applies the same checks
                // without the JPEG directory rule.
                if (options.Camera < 0)
                {
                    error = "Missing required argument: --camera";
                    return false;
                }

                if (options.From == DateTime.MinValue)
                {
                    error = "Missing required argument: --from";
                    return false;
                }

                if (options.To == DateTime.MinValue)
                {
                    error = "Missing required argument: --to";
                    return false;
                }

                if (options.To <= options.From)
                {
                    error = "--to must be later than --from.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(options.OutputPath))
                {
                    error = "Missing required argument: --output";
                    return false;
                }
            }

            // All checks for the chosen mode passed.
            return true;
        }

        /// <summary>
        /// Treats null, empty, or a token starting with '--' as a missing value. So '--user
        /// --password x' reports 'Missing value for --user.' instead of taking '--password' as the
        /// user name. A value with a single leading dash, such as '-5', passes.
        /// </summary>
        private static bool RequireValue(string name, string value, out string error)
        {
            if (string.IsNullOrEmpty(value) || value.StartsWith("--", StringComparison.Ordinal))
            {
                error = string.Format("Missing value for {0}.", name);
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Accepts only this exact pattern, with a literal 'T', read in the invariant culture, so
        /// offsets and fractional seconds fail. AssumeLocal marks the result as local time.
        /// </summary>
        private static bool TryParseTime(string value, out DateTime result)
        {
            return DateTime.TryParseExact(
                value,
                "yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out result);
        }
    }

    /// <summary>
    /// Holds the connection and range settings for one export run, built by
    /// ExportCliOptions.ToRequest.
    /// </summary>
    internal sealed class ExportRequest
    {
        public string Host;
        public ushort SearchPort;
        public string Username;
        public string Password;
        public int Camera;
        public DateTime From;
        public DateTime To;
        public string OutputPath;
        public bool PortUnity;
        public TimeSpan CompletionTimeout;
    }

    /// <summary>
    /// Holds the outcome of an export run; ToDisplayString turns it into a console report.
    /// </summary>
    internal sealed class ExportResult
    {
        public bool Success;
        public string Message;
        public string OutputPath;
        public string WorkPath;
        public int TotalFrames;
        public int VideoFrames;
        public int AudioFrames;

        /// <summary>
        /// Renders five lines joined with Environment.NewLine. Null strings print as empty, so
        /// every label still appears.
        /// </summary>
        public string ToDisplayString()
        {
            return string.Format(
                "Success: {0}{1}Message: {2}{1}Target MP4: {3}{1}Work path: {4}{1}Frames: total={5}, video={6}, audio={7}",
                Success,
                Environment.NewLine,
                Message ?? string.Empty,
                OutputPath ?? string.Empty,
                WorkPath ?? string.Empty,
                TotalFrames,
                VideoFrames,
                AudioFrames);
        }
    }

    internal sealed class ExportSessionSummary
    {
        public ExportRequest Request;
        public int TotalFrames;
        public int VideoFrames;
        public int AudioFrames;
        public long VideoBytes;
        public long AudioBytes;
        /// <summary>
        /// Nullable, so an unset effective range stays null and is distinct from any real time.
        /// </summary>
        public DateTime? EffectiveFrom;
        public DateTime? EffectiveTo;
        public string WorkPath;
        public bool Mp4Muxed;
        public VideoDecodeProbeSummary VideoDecodeProbe;
    }

    /// <summary>
    /// Each device struct pairs with a Has flag because a struct field always holds some value. The
    /// flag tells whether that value was actually filled.
    /// </summary>
    internal sealed class SearchDeviceProbeSummary
    {
        public string Host;
        public ushort Port;
        public bool HasServerNetworkInfo;
        public GDK.G2SERVER_NETWORK_INFO ServerNetworkInfo;
        public bool HasProductInfo;
        public GDK.G2_PRODUCT_INFO ProductInfo;
        public bool HasRemoteSearchCaps;
        public GDK.G2_PRODUCT_INFO_CAPS.REMOTE_SEARCH RemoteSearchCaps;
        public bool HasRemoteClipCopyCaps;
        public GDK.G2_PRODUCT_INFO_CAPS.REMOTE_CLIP_COPY RemoteClipCopyCaps;
        public bool HasAuthority;
        public GDK.G2RAS_AUTHORITY Authority;
    }

    /// <summary>
    /// Counts key-frame decode attempts and their outcomes. It also keeps the size and decoder name
    /// of the first success and the text of the last failure.
    /// </summary>
    internal sealed class VideoDecodeProbeSummary
    {
        public int ObservedVideoFrames;
        public int AttemptedKeyFrames;
        public int SuccessfulKeyFrames;
        public int FailedKeyFrames;
        public int SkippedKeyFrames;
        public int NotEnoughBuffer;
        public int NeedsReinit;
        public int FirstSuccessWidth;
        public int FirstSuccessHeight;
        public string FirstSuccessDecoder;
        public string LastFailure;
    }
}
