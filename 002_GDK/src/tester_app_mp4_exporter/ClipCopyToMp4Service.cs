/*
 * Downloads a clipcopy recording to a .ccf file next to the requested MP4 path, then unwraps that
 * file into HEVC and MP4 output, and returns a plain-text report of both stages. The download runs
 * through G2ClipCopyProbeService with a copied subset of the caller's options. It is retried once,
 * and only when it throws: a call that returns ends the loop whether or not it reported success.
 * Unwrap runs only after a successful download, and its outcome alone sets Success.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace tester_app_mp4_exporter
{
    internal sealed class ClipCopyToMp4Service
    {
        public bool Success { get; private set; }

        public string Run(ExportCliOptions options)
        {
            // The download target shares the MP4 path's directory and name, so out/clip.mp4 gives
            // out/clip.ccf, which the unwrap stage later reads.
            string ccfPath = Path.ChangeExtension(options.OutputPath, ".ccf");
            // The unwrap report follows the caller's report path when one is given, so r.txt
            // becomes r.unwrap.txt; otherwise it is built from the MP4 path, for example
            // clip.unwrap.txt.
            string localUnwrapReportPath = string.IsNullOrWhiteSpace(options.ReportPath)
                ? Path.ChangeExtension(options.OutputPath, ".unwrap.txt")
                : Path.ChangeExtension(options.ReportPath, ".unwrap.txt");

            // Only the connection, camera, time range, port and timeout settings carry over. The
            // output path is redirected to the .ccf file so the probe writes the container rather
            // than the MP4.
            ExportCliOptions downloadOptions = new ExportCliOptions
            {
                Mode = ProbeMode.ClipCopyProbe,
                Host = options.Host,
                Port = options.Port,
                User = options.User,
                Password = options.Password,
                Camera = options.Camera,
                From = options.From,
                To = options.To,
                OutputPath = ccfPath,
                PortUnity = options.PortUnity,
                TimeoutSeconds = options.TimeoutSeconds,
                ReportPath = options.ReportPath
            };

            StringBuilder report = new StringBuilder();
            report.AppendLine("ClipCopy To MP4");
            report.AppendLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            report.AppendLine("Download artifact: " + ccfPath);
            report.AppendLine();
            report.AppendLine("ClipCopy Stage");

            string clipcopyReport = string.Empty;
            bool clipcopySuccess = false;
            Exception lastDownloadError = null;

            // There are at most two attempts. An exception from the download moves on to the next
            // attempt after a one-second pause, while a return without an exception reaches the
            // break below.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    using (G2ClipCopyProbeService service = new G2ClipCopyProbeService())
                    {
                        clipcopyReport = service.Run(downloadOptions);
                        clipcopySuccess = service.Success;
                        report.AppendLine("Attempt " + attempt + ": success");
                        report.AppendLine(clipcopyReport);

                        if (clipcopySuccess)
                        {
                            // Unwrap exceptions are caught here, so they are recorded in the
                            // report and never reach the outer catch that would start a second
                            // download attempt.
                            try
                            {
                                ClipCopyUnwrapService unwrapService = new ClipCopyUnwrapService();
                                ClipCopyUnwrapResult unwrapResult = unwrapService.Run(
                                    ccfPath,
                                    options.OutputPath,
                                    options.HevcOutputPath,
                                    localUnwrapReportPath,
                                    options.FfmpegPath,
                                    options.VideoMode);

                                Success = unwrapResult.Success;

                                report.AppendLine();
                                report.AppendLine("Unwrap Stage");
                                report.AppendLine("Success: " + unwrapResult.Success);
                                report.AppendLine("Requested video mode: " + unwrapResult.RequestedVideoMode);
                                report.AppendLine("Applied video mode: " + unwrapResult.AppliedVideoMode);
                                report.AppendLine("HEVC: " + unwrapResult.HevcOutputPath);
                                report.AppendLine("MP4: " + unwrapResult.Mp4OutputPath);
                                report.AppendLine("Selected NAL units: " + unwrapResult.SelectedNalUnitCount);
                                report.AppendLine("HEVC bytes written: " + unwrapResult.HevcBytesWritten);
                                report.AppendLine("ffmpeg exit code: " + unwrapResult.FfmpegExitCode);
                                report.AppendLine("Message:");
                                report.AppendLine(unwrapResult.Message ?? string.Empty);
                            }
                            catch (Exception unwrapEx)
                            {
                                Success = false;
                                report.AppendLine();
                                report.AppendLine("Unwrap Stage");
                                report.AppendLine("Exception: " + unwrapEx);
                            }
                        }
                    }

                    break;
                }
                catch (Exception ex)
                {
                    lastDownloadError = ex;
                    report.AppendLine("Attempt " + attempt + ": failed");
                    report.AppendLine(ex.ToString());
                    report.AppendLine();

                    if (attempt < 2)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }

            // This covers a download that returned Success false as well as two thrown attempts.
            // Whenever any attempt threw, the last exception's message is added after the skip
            // notice.
            if (!clipcopySuccess)
            {
                Success = false;
                report.AppendLine();
                report.AppendLine("Unwrap Stage");
                if (lastDownloadError != null)
                {
                    report.AppendLine("Skipped because clipcopy download did not succeed.");
                    report.AppendLine(lastDownloadError.Message);
                }
                else
                {
                    report.AppendLine("Skipped because clipcopy download did not succeed.");
                }
            }

            return report.ToString();
        }
    }
}
