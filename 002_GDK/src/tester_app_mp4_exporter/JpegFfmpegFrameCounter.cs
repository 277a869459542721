using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace tester_app_mp4_exporter
{
    /// <summary>
    /// Frame counts for the JPEG export check: ffmpeg's own progress figure, ffprobe's count of the
    /// frames it reads from the elementary stream, and the frame_*.jpg files on disk.
    /// </summary>
    internal static class JpegFfmpegFrameCounter
    {
        private static readonly Regex FrameFieldRegex = new Regex(@"frame=\s*(\d+)", RegexOptions.CultureInvariant);

        /// <summary>
        /// The last "frame=  N" in ffmpeg's progress output is its final count; null when there is
        /// none.
        /// </summary>
        public static int? TryParseFinalFrameCount(string ffmpegStdErr)
        {
            if (string.IsNullOrEmpty(ffmpegStdErr))
                return null;

            MatchCollection matches = FrameFieldRegex.Matches(ffmpegStdErr);
            if (matches.Count == 0)
                return null;

            int count;
            if (!int.TryParse(matches[matches.Count - 1].Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out count))
                return null;

            return count;
        }

        /// <summary>
        /// Decodes the whole stream with ffprobe -count_frames and returns nb_read_frames of the
        /// first video stream; null, with the reason in the message, when ffprobe gave no number.
        /// </summary>
        public static int? TryReadNbReadFramesViaFfprobe(string ffprobePath, string inputElementaryPath, out string message)
        {
            string arguments = string.Format(
                "-v error -count_frames -select_streams v:0 -show_entries stream=nb_read_frames -of default=nokey=1:noprint_wrappers=1 \"{0}\"",
                inputElementaryPath);

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = ffprobePath,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            string stdOut;
            string stdErr;
            int exitCode;
            try
            {
                using (Process process = Process.Start(psi))
                {
                    // stderr is read on another task so neither redirected pipe can fill up and
                    // block ffprobe.
                    var stdErrTask = process.StandardError.ReadToEndAsync();
                    stdOut = process.StandardOutput.ReadToEnd();
                    stdErr = stdErrTask.Result;
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                message = "ffprobe could not be started: " + ex.Message;
                return null;
            }

            int count;
            if (exitCode == 0 && int.TryParse(stdOut.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out count))
            {
                message = "ffprobe nb_read_frames: " + count.ToString(CultureInfo.InvariantCulture);
                return count;
            }

            message = string.Format(
                CultureInfo.InvariantCulture,
                "ffprobe gave no nb_read_frames (exit code {0}). {1}",
                exitCode,
                stdErr.Trim());
            return null;
        }

        public static int CountJpegFiles(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return 0;

            return Directory.GetFiles(dir, "frame_*.jpg", SearchOption.TopDirectoryOnly).Length;
        }

        /// <summary>
        /// Fails when no JPEG was written, or when the file count differs from the reported frame
        /// count by more than allowedDifference. Without a reported count only the file count is
        /// checked.
        /// The message says why it failed; it is null when the check passes.
        /// </summary>
        public static bool ValidateFrameCount(int actualFileCount, int? reportedFrameCount, int allowedDifference, out string message)
        {
            if (actualFileCount <= 0)
            {
                message = "JPEG frame count validation failed: no frame_*.jpg files were written.";
                return false;
            }

            if (reportedFrameCount.HasValue && Math.Abs(actualFileCount - reportedFrameCount.Value) > allowedDifference)
            {
                message = string.Format(
                    CultureInfo.InvariantCulture,
                    "JPEG frame count validation failed: {0} JPEG files, but {1} frames reported (allowed difference {2}).",
                    actualFileCount,
                    reportedFrameCount.Value,
                    allowedDifference);
                return false;
            }

            message = null;
            return true;
        }
    }
}
