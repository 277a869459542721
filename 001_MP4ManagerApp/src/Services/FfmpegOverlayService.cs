/*
 * Burns a text watermark, an image watermark and a timecode into an MP4 by running ffmpeg, then
 * swaps the re-encoded result over the original file. TryApplyOverlays is the main path: it checks
 * the settings, asks ffprobe for the frame rate, builds a drawtext chain with
 * BuildDrawtextFilterChain, and, when an image is used, wraps that chain in a filter graph from
 * BuildImageScaleOverlayGraph. It then runs ffmpeg into a uniquely named temporary file and
 * replaces the source through a backup. The helpers return ffmpeg filter syntax, so their escaping
 * must line up with how the chain is quoted on the command line.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using MP4Manager.App.Models;

namespace MP4Manager.App.Services
{
    public static class FfmpegOverlayService
    {
        #region OVERLAY_ENGINE

        /// <summary>
        /// Returns the bundled ffmpeg.exe from an "ffmpeg" folder beside the assembly when it
        /// exists; otherwise the bare name is returned and process start looks it up through PATH.
        /// </summary>
        public static string ResolveFfmpegExecutable()
        {
            // The "." fallback covers a null directory and makes the lookup relative to the
            // current working directory.
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            var bundled = Path.Combine(dir, "ffmpeg", "ffmpeg.exe");
            if (File.Exists(bundled)) return bundled;
            return "ffmpeg";
        }

        /// <summary>
        /// Prefers ffprobe.exe in the same bundled "ffmpeg" folder; otherwise the bare name is
        /// resolved through PATH.
        /// </summary>
        public static string ResolveFfprobeExecutable()
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            var bundled = Path.Combine(dir, "ffmpeg", "ffprobe.exe");
            if (File.Exists(bundled)) return bundled;
            return "ffprobe";
        }

        /// <summary>Absolute path to bundled font (drawtext works more reliably than fontconfig names).</summary>
        public static string ResolveBundledFontPath()
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            var p = Path.Combine(dir, "fonts", "DejaVuSans.ttf");
            // A null result makes BuildDrawtextFilterChain leave out the fontfile option entirely.
            return File.Exists(p) ? p : null;
        }

        /// <summary>
        /// Build fontfile= value for ffmpeg on Windows.
        /// Converts C:\\path\\file.ttf to C\:/path/file.ttf (colon escaped for -vf).
        /// </summary>
        private static string FormatFontfileForDrawtext(string windowsPath)
        {
            if (string.IsNullOrEmpty(windowsPath)) return string.Empty;
            var p = windowsPath.Replace('\\', '/');
            // Only a drive-letter path gets its colon escaped; a path without one, such as a UNC
            // share, just has its backslashes turned into forward slashes.
            if (p.Length >= 2 && p[1] == ':')
                return p.Substring(0, 1) + "\\:" + p.Substring(2);
            return p;
        }

        /// <summary>First video stream r_frame_rate from ffprobe next to ffmpeg, else fallback.</summary>
        private static double ProbeVideoRFrameRate(string videoPath, string ffmpegExecutablePath, double fallback)
        {
            try
            {
                // Looks for ffprobe.exe beside the ffmpeg that will run; if it is missing, the
                // bare name is left for PATH lookup.
                var dir = Path.GetDirectoryName(ffmpegExecutablePath) ?? ".";
                var probePath = Path.Combine(dir, "ffprobe.exe");
                if (!File.Exists(probePath))
                    probePath = "ffprobe";

                // With csv=p=0, ffprobe prints only the rate value, normally a fraction such as
                // 30000/1001 or 25/1.
                var args = "-v error -select_streams v:0 -show_entries stream=r_frame_rate -of csv=p=0 " +
                           QuoteForProcess(videoPath);
                var psi = new ProcessStartInfo
                {
                    FileName = probePath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                using (var probe = Process.Start(psi))
                {
                    if (probe == null) return fallback;
                    var output = probe.StandardOutput.ReadToEnd();
                    probe.WaitForExit();
                    if (probe.ExitCode != 0) return fallback;
                    var raw = output.Trim();
                    if (string.IsNullOrEmpty(raw)) return fallback;
                    // A value without a slash is parsed as a plain number. A fraction is split at
                    // the slash, so 30000/1001 becomes 30000 / 1001 ≈ 29.97.
                    var slash = raw.IndexOf('/');
                    if (slash < 0)
                        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var single)
                            ? single
                            : fallback;
                    var num = double.Parse(raw.Substring(0, slash), CultureInfo.InvariantCulture);
                    var den = double.Parse(raw.Substring(slash + 1), CultureInfo.InvariantCulture);
                    // A zero or near-zero denominator, as in 0/0, would give infinity or NaN, so
                    // the fallback is used instead.
                    return den > 0.0001 ? num / den : fallback;
                }
            }
            catch
            {
                // Any failure, including a process that cannot start or a malformed fraction
                // rejected by double.Parse, yields the fallback rate.
                return fallback;
            }
        }

        /// <summary>
        /// Builds a comma-joined drawtext chain with an optional text watermark followed by an
        /// optional timecode, or returns null when neither is wanted. It can throw FormatException
        /// when a custom timecode format is invalid for the given start time.
        /// </summary>
        public static string BuildDrawtextFilterChain(
            OverlaySettings settings,
            bool applyTextWatermark,
            bool applyTimecode,
            OverlayPosition watermarkPos,
            OverlayPosition timecodePos,
            string nvrName,
            string cameraName,
            DateTime? startTime,
            int fpsForSmpte = 25)
        {
            // The text watermark needs the caller's flag, enabled settings, Text mode and
            // non-blank text. The timecode needs only the caller's flag and the enabled setting.
            bool wantWm = applyTextWatermark && settings.WatermarkEnabled &&
                           settings.WatermarkMode == WatermarkType.Text &&
                           !string.IsNullOrWhiteSpace(settings.WatermarkText);
            bool wantTc = applyTimecode && settings.TimecodeEnabled;

            if (!wantWm && !wantTc) return null;

            var sb = new StringBuilder();
            var wmPos = GetDrawtextPosition(watermarkPos);
            var tcPos = GetDrawtextPosition(timecodePos);
            var font = ResolveBundledFontPath();
            // The same font option is appended to both drawtext filters; with no bundled font it
            // is empty.
            var fontFlag = string.IsNullOrEmpty(font) ? string.Empty : ":fontfile='" + FormatFontfileForDrawtext(font) + "'";

            if (wantWm)
            {
                var wmEsc = EscapeDrawtextText(settings.WatermarkText.Trim());
                var opacity = Math.Max(0f, Math.Min(1f, settings.WatermarkOpacity / 100f));
                var fontSize = Math.Max(8, Math.Min(72, settings.WatermarkFontSize));
                sb.Append("drawtext=text='").Append(wmEsc).Append("':fontsize=")
                    .Append(fontSize.ToString(CultureInfo.InvariantCulture))
                    .Append(":fontcolor=white@")
                    .Append(opacity.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(':').Append(wmPos)
                    .Append(":box=1:boxcolor=black@0.28:boxborderw=4")
                    .Append(fontFlag);
            }

            if (wantTc)
            {
                // The NVR/camera line appears only when an NVR name is present; a blank camera
                // name gives just the NVR name without the " - " separator.
                var prefix = settings.TimecodeShowNvrCamera && !string.IsNullOrWhiteSpace(nvrName)
                    ? nvrName + (!string.IsNullOrWhiteSpace(cameraName) ? " - " + cameraName : "")
                    : null;

                // A running clock needs the follow-clip-clock setting and a start time; if the
                // time cannot be turned into Unix seconds, the static text below is used.
                long? liveSeconds = settings.TimecodeFollowClipClock && startTime.HasValue
                    ? TryGetUnixSecondsForClipClock(startTime.Value)
                    : null;

                // Left unescaped on purpose so drawtext expands it. The pts:localtime part adds
                // the frame timestamp to the start seconds and prints date and time, then eif
                // prints the frame number modulo the fps as two digits. At 25 fps, frame 53 shows
                // 03.
                var lineLive = liveSeconds.HasValue
                    ? "%{pts\\:localtime\\:" + liveSeconds.Value.ToString(CultureInfo.InvariantCulture) +
                      "\\:%Y-%m-%d %T}\\:%{eif\\:mod(n\\," + (fpsForSmpte > 0 ? fpsForSmpte : 25).ToString(CultureInfo.InvariantCulture) +
                      ")\\:d\\:2}"
                    : null;

                string tcEscaped;
                if (lineLive != null)
                {
                    tcEscaped = lineLive;
                }
                else
                {
                    // Backslash-escaped colons in the stored format are turned back into plain
                    // colons for .NET formatting; EscapeDrawtextText then re-escapes every colon
                    // for drawtext.
                    var fmt = string.IsNullOrWhiteSpace(settings.TimecodeFormat)
                        ? "yyyy-MM-dd HH:mm:ss"
                        : settings.TimecodeFormat.Replace("\\:", ":");
                    // An invalid custom format throws FormatException here, which TryApplyOverlays
                    // reports as a failure. Without a start time, the literal word "Timecode" is
                    // drawn.
                    var line = startTime?.ToString(fmt, CultureInfo.InvariantCulture) ?? "Timecode";
                    tcEscaped = EscapeDrawtextText(line);
                }

                // The prefix goes on a second line inside the same drawtext, spaced by
                // line_spacing=6.
                if (prefix != null) tcEscaped += "\n" + EscapeDrawtextText(prefix);

                // A comma chains the timecode filter after the watermark so both draw on the same
                // frame.
                if (sb.Length > 0) sb.Append(',');
                // Timecode size and opacity are fixed here and do not use the watermark's font
                // size or opacity settings.
                sb.Append("drawtext=text='").Append(tcEscaped).Append("':line_spacing=6")
                    .Append(":fontsize=72")
                    .Append(":fontcolor=white@0.85:")
                    .Append(tcPos).Append(":box=1:boxcolor=black@0.35:boxborderw=8")
                    .Append(fontFlag);
            }

            if (sb.Length <= 0) return null;
            return sb.ToString();
        }

        /// <summary>
        /// Drawtext positions use the frame size (w, h) and the rendered text size (tw, th) with a
        /// 10-pixel margin. An unknown value falls back to bottom-right.
        /// </summary>
        public static string GetDrawtextPosition(OverlayPosition pos)
        {
            switch (pos)
            {
                case OverlayPosition.TopLeft: return "x=10:y=10";
                case OverlayPosition.TopRight: return "x=w-tw-10:y=10";
                case OverlayPosition.BottomLeft: return "x=10:y=h-th-10";
                case OverlayPosition.Center: return "x=(w-tw)/2:y=(h-th)/2";
                case OverlayPosition.BottomRight: return "x=w-tw-10:y=h-th-10";
                default: return "x=w-tw-10:y=h-th-10";
            }
        }

        /// <summary>
        /// Overlay positions use the main video size (W, H) and the logo size (w, h). As with
        /// drawtext, an unknown value means bottom-right.
        /// </summary>
        public static string GetOverlayExpression(OverlayPosition pos)
        {
            switch (pos)
            {
                case OverlayPosition.TopLeft: return "10:10";
                case OverlayPosition.TopRight: return "W-w-10:10";
                case OverlayPosition.BottomLeft: return "10:H-h-10";
                case OverlayPosition.Center: return "(W-w)/2:(H-h)/2";
                case OverlayPosition.BottomRight: return "W-w-10:H-h-10";
                default: return "W-w-10:H-h-10";
            }
        }

        /// <summary>Image watermark plus optional timecode drawtext; always <c>-filter_complex</c> (drawtext output labeled [vt]).</summary>
        public static string BuildJpegImageOverlayFilterComplex(
            OverlaySettings settings,
            bool applyTextWatermark,
            bool applyTimecode,
            OverlayPosition watermarkPos,
            OverlayPosition timecodePos,
            string nvrName,
            string cameraName,
            DateTime? startTime,
            int fpsForSmpte = 25)
        {
            // Returns null unless an image watermark is enabled and its file exists on disk. In
            // that case the text-watermark path is not taken.
            bool wmWantsImage = settings.WatermarkEnabled &&
                                settings.WatermarkMode == WatermarkType.Image &&
                                !string.IsNullOrWhiteSpace(settings.WatermarkImagePath) &&
                                File.Exists(settings.WatermarkImagePath);
            if (!wmWantsImage) return null;

            // False is passed for the text watermark, so the chain can contain only the timecode.
            var chain = BuildDrawtextFilterChain(settings, false, applyTimecode, watermarkPos, timecodePos,
                nvrName, cameraName, startTime, fpsForSmpte);
            // Image opacity has a floor of 0.1, so a setting of 0 still leaves the logo at 10%
            // alpha.
            float alpha = Math.Max(0.1f, Math.Min(1f, settings.WatermarkOpacity / 100f));
            var ovExpr = GetOverlayExpression(watermarkPos);

            string complex;
            if (!string.IsNullOrEmpty(chain))
            {
                complex = "[0:v]" + chain + "[vt];" + BuildImageScaleOverlayGraph("vt", alpha, ovExpr, settings.WatermarkImageSize);
            }
            else
            {
                complex = BuildImageScaleOverlayGraph("0:v", alpha, ovExpr, settings.WatermarkImageSize);
            }

            return complex;
        }

        /// <summary>
        /// The logo width is a share of iw, bounded below and capped at iw-20. For Medium with
        /// iw=1920: 1920*42/100=806, max(240,806)=806, min(1900,806)=806. With iw=400: 168 is
        /// raised to 240, and min(380,240)=240.
        /// </summary>
        private static string GetWatermarkScaleWidthExpr(WatermarkImageSizePreset size)
        {
            // Commas must be escaped for ffmpeg when inside filter chains:  \,
            switch (size)
            {
                case WatermarkImageSizePreset.Medium:
                    return "min(iw-20\\,max(240\\,iw*42/100))";
                case WatermarkImageSizePreset.Large:
                    return "min(iw-20\\,max(360\\,iw*84/100))";
                case WatermarkImageSizePreset.Small:
                default:
                    return "min(iw-20\\,max(120\\,iw*21/100))";
            }
        }

        /// <summary>
        /// Logo track: setpts + split; logo is scaled against the video with scale2ref and overlaid.
        /// </summary>
        private static string BuildImageScaleOverlayGraph(
            string refInTag,
            float alpha,
            string overlayExpr,
            WatermarkImageSizePreset imageSize)
        {
            // Alpha is formatted with a culture-invariant decimal point so the filter never gets a
            // comma.
            var aStr = alpha.ToString("F3", CultureInfo.InvariantCulture);
            var scaleWidthExpr = GetWatermarkScaleWidthExpr(imageSize);

            // Both streams are reset to start at zero, and the video is split so one copy can act
            // as the scale reference. scale2ref emits the scaled logo plus a copy of the
            // reference, which goes to nullsink because every filter output must be consumed. The
            // logo alpha is multiplied by the opacity, and shortest=1 ends the output with the
            // video even though the logo input loops.
            return "[" + refInTag + "]setpts=PTS-STARTPTS,split=2[ovlbase][ovlwmsm];" +
                   "[1:v]format=rgba,setpts=PTS-STARTPTS[logorgb];" +
                   "[logorgb][ovlwmsm]scale2ref=w=" + scaleWidthExpr + ":h=ow/mdar[wmsc][wmdup];" +
                   "[wmdup]nullsink;" +
                   "[wmsc]format=rgba,colorchannelmixer=aa=" + aStr + "[wmsca];" +
                   "[ovlbase][wmsca]overlay=" + overlayExpr + ":shortest=1[outv]";
        }

        private static string EscapeDrawtextText(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first so the escapes added afterwards are not doubled again.
            // Apostrophes become a typographic quote because the text sits inside single quotes,
            // and % is escaped so user text is never expanded.
            return s
                .Replace("\\", "\\\\")
                .Replace("'", "’")
                .Replace(":", "\\:")
                .Replace("%", "\\%");
        }

        private static long? TryGetUnixSecondsForClipClock(DateTime startTime)
        {
            try
            {
                DateTimeOffset dto;
                // UTC times get a zero offset and Local times get the system offset. Unspecified
                // times are treated as local wall-clock time. A constructor exception, such as an
                // out-of-range offset, gives null.
                if (startTime.Kind == DateTimeKind.Utc)
                    dto = new DateTimeOffset(startTime, TimeSpan.Zero);
                else if (startTime.Kind == DateTimeKind.Local)
                    dto = new DateTimeOffset(startTime);
                else
                    dto = new DateTimeOffset(startTime, TimeZoneInfo.Local.GetUtcOffset(startTime));
                return dto.ToUnixTimeSeconds();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Re-encodes videoPath in place. Returns true when there is nothing to do, including a
        /// missing input; false only when the timecode format, ffmpeg or the file swap fails. The
        /// out parameters carry the diagnostics.
        /// </summary>
        public static bool TryApplyOverlays(
            string ffmpegExecutable,
            string videoPath,
            OverlaySettings settings,
            bool applyWatermark,
            bool applyTimecode,
            OverlayPosition watermarkPosition,
            OverlayPosition timecodePosition,
            string nvrName,
            string cameraName,
            DateTime? startTime,
            Action<string> log,
            out string ffmpegArgsLogged,
            out int? ffmpegExitCode,
            out string ffmpegStderrFull)
        {
            // The out values are cleared first so every early return leaves defined diagnostics.
            ffmpegArgsLogged = null;
            ffmpegExitCode = null;
            ffmpegStderrFull = null;

            if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            {
                ffmpegArgsLogged = "(not constructed — input file missing)";
                log?.Invoke("[overlay] " + ffmpegArgsLogged);
                return true;
            }

            // First gate: the caller's flags combined with the enabled settings, before the
            // watermark content is checked.
            bool wantWm = applyWatermark && settings.WatermarkEnabled;
            bool wantTc = applyTimecode && settings.TimecodeEnabled;
            if (!wantWm && !wantTc)
            {
                ffmpegArgsLogged = "(not constructed — wantWm/wantTc false after settings gate)";
                log?.Invoke("[overlay] Skipping overlay: no filters active");
                return true;
            }

            // The image watermark counts only when its file exists. A missing file is logged, but
            // a timecode can still be applied.
            bool imgWantsBuild = wantWm &&
                                 settings.WatermarkMode == WatermarkType.Image &&
                                 !string.IsNullOrWhiteSpace(settings.WatermarkImagePath) &&
                                 File.Exists(settings.WatermarkImagePath);
            if (wantWm && settings.WatermarkMode == WatermarkType.Image && !imgWantsBuild)
                log?.Invoke("[overlay] Watermark image path invalid; skipping image watermark.");

            bool txtWantsBuild = wantWm &&
                                 settings.WatermarkMode == WatermarkType.Text &&
                                 !string.IsNullOrWhiteSpace(settings.WatermarkText);
            // Text mode with blank text and an unusable image both drop the watermark; the run
            // stops only if no timecode is wanted either.
            if (!txtWantsBuild && !imgWantsBuild && !wantTc)
            {
                ffmpegArgsLogged = "(not constructed — no drawable watermark or timecode)";
                log?.Invoke("[overlay] Skipping overlay: no filters active");
                return true;
            }

            // The probed rate drives both the frame digits of the timecode and the looped logo
            // frame rate. For example, 29.97 rounds to 30, and a failed probe gives 25.
            double outFps = ProbeVideoRFrameRate(videoPath, ffmpegExecutable, 25.0);
            int smpteFps = outFps > 0 ? (int)Math.Round(outFps) : 25;
            if (smpteFps < 1) smpteFps = 25;

            string chain;
            // Only FormatException from the custom timecode format is caught here; it is reported
            // as a failure, unlike the skip cases that return true.
            try
            {
                chain = BuildDrawtextFilterChain(settings, txtWantsBuild, wantTc,
                    watermarkPosition, timecodePosition, nvrName, cameraName, startTime, smpteFps);
            }
            catch (FormatException ex)
            {
                ffmpegArgsLogged = "(not constructed — invalid timecode format: " + ex.Message + ")";
                log?.Invoke("[overlay] " + ffmpegArgsLogged);
                return false;
            }
            // With no image, an empty chain means there is nothing to draw, so the video is left
            // untouched.
            if (!imgWantsBuild && string.IsNullOrEmpty(chain))
            {
                ffmpegArgsLogged = "(not constructed — empty drawtext chain and no image watermark)";
                log?.Invoke("[overlay] Skipping overlay: no filters active");
                return true;
            }

            var dir = Path.GetDirectoryName(videoPath) ?? ".";
            var fileName = Path.GetFileNameWithoutExtension(videoPath);
            // The temporary output sits beside the video with a random suffix, for example
            // clip.ovtmp<32 hex digits>.mp4, so it cannot clash with another run.
            var outputPath = Path.Combine(dir, fileName + ".ovtmp" + Guid.NewGuid().ToString("N") + ".mp4");

            string quotedVideo = QuoteForProcess(videoPath);
            string quotedOutput = QuoteForProcess(outputPath);

            string arguments;
            // The image path needs a second input and -filter_complex; the timecode chain, if any,
            // is run first and its output is fed in as [vt].
            if (imgWantsBuild)
            {
                var overlayExpr = GetOverlayExpression(watermarkPosition);
                float alpha = Math.Max(0.1f, Math.Min(1f, settings.WatermarkOpacity / 100f));

                var quotedLogo = QuoteForProcess(settings.WatermarkImagePath);
                var imgSize = settings.WatermarkImageSize;
                string filterComplex;
                if (!string.IsNullOrEmpty(chain))
                {
                    filterComplex =
                        "[0:v]" + chain + "[vt];" +
                        BuildImageScaleOverlayGraph("vt", alpha, overlayExpr, imgSize);
                }
                else
                {
                    filterComplex =
                        BuildImageScaleOverlayGraph("0:v", alpha, overlayExpr, imgSize);
                }

                // The still logo is looped at the probed video rate, with up to three decimals, so
                // its frames line up with the video.
                var probeHz = outFps.ToString("0.###", CultureInfo.InvariantCulture);

                // The [outv] graph output is mapped explicitly, and 0:a? takes audio if any
                // exists. Audio is copied, while video is re-encoded with libx264 at CRF 18.
                arguments =
                    "-y " +
                    "-i " + quotedVideo + " " +
                    "-loop 1 -framerate " + probeHz + " -i " + quotedLogo + " " +
                    "-filter_complex " + QuoteForProcess(filterComplex) + " " +
                    "-map " + QuoteForProcess("[outv]") + " " +
                    "-map 0:a? " +
                    "-c:v libx264 -crf 18 -preset fast -c:a copy " +
                    quotedOutput;
            }
            else
            {
                // Without an image, a simple -vf chain is used and ffmpeg's default stream
                // selection picks video and audio.
                arguments =
                    "-y " +
                    "-i " + quotedVideo + " " +
                    "-vf " + QuoteForProcess(chain) + " " +
                    "-c:v libx264 -crf 18 -preset fast -c:a copy " +
                    quotedOutput;
            }

            // The full command line is exposed to the caller even if the run later fails.
            ffmpegArgsLogged = ffmpegExecutable + " " + arguments;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegExecutable,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = false,
                };

                using (var proc = Process.Start(psi))
                {
                    if (proc == null)
                    {
                        log?.Invoke("[overlay] Could not start ffmpeg.");
                        ffmpegExitCode = null;
                        ffmpegStderrFull = null;
                        return false;
                    }

                    // Stderr is read to the end before WaitForExit, so a full stderr pipe cannot
                    // stall ffmpeg while this side waits.
                    var err = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();
                    ffmpegExitCode = proc.ExitCode;
                    ffmpegStderrFull = err ?? "";
                    if (proc.ExitCode != 0)
                    {
                        log?.Invoke("[overlay] ffmpeg failed (exit " + proc.ExitCode + "): " + err);
                        // The partly written output is removed so no temp file is left beside the
                        // video.
                        try
                        {
                            if (File.Exists(outputPath)) File.Delete(outputPath);
                        }
                        catch { /* ignore */ }
                        return false;
                    }
                }

                // An exit code of zero alone is not enough; the output file must also exist before
                // the original is replaced.
                if (!File.Exists(outputPath))
                {
                    log?.Invoke("[overlay] Expected output missing.");
                    return false;
                }

                // A stale backup from an earlier run is removed first so File.Replace can write a
                // new one.
                var backup = videoPath + ".preoverlay.bak";
                try
                {
                    if (File.Exists(backup)) File.Delete(backup);
                }
                catch { /* ignore */ }

                // File.Replace puts the re-encoded file in place of the original and keeps the
                // original as a backup, which is then deleted. If that delete fails, the backup
                // stays.
                File.Replace(outputPath, videoPath, backup);
                try
                {
                    File.Delete(backup);
                }
                catch { /* ignore */ }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from File.Replace, is logged and the temporary
                // output is removed, so the original file is left in place.
                log?.Invoke("[overlay] " + ex.Message);
                try
                {
                    if (File.Exists(outputPath)) File.Delete(outputPath);
                }
                catch { /* ignore */ }
                return false;
            }
        }

        /// <summary>
        /// Empty values become a pair of quotes. Values with a space, tab or quote are wrapped and
        /// have inner quotes backslash-escaped. Other values, such as [outv], pass through
        /// unchanged.
        /// </summary>
        private static string QuoteForProcess(string value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";
            if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        #endregion OVERLAY_ENGINE
    }
}
