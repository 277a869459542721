/*
 * Runs the export bridge against the shared recorder fixture and checks what each path writes: an
 * MP4 with its text report, a numbered JPEG sequence with jpeg.txt, an unwrap of the .ccf file
 * expected beside an exported MP4, and the command-line entry point. Each test works in a fresh
 * directory from the fixture. Every frame check uses the 100 to 125 band for the span between From
 * and To.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using MP4Manager.App.ViewModels;
using MP4Manager.Tests.Tester;
using tester_app_mp4_exporter;
using Xunit;

namespace MP4Manager.Tests.App
{
    [Collection("recorder")]
    public class ExportBridgeTests
    {
        /// <summary>
        /// From and To are four seconds apart, so 100 to 125 frames means roughly 25 to 31 frames
        /// per second.
        /// </summary>
        private const string From = "2026-12-14T10:00:05", To = "2026-12-14T10:00:09";
        private readonly Recorder _recorder;

        public ExportBridgeTests(Recorder recorder)
        {
            _recorder = recorder;
            // Set in the constructor, so every bridge call in the test sees this fixture's
            // directory.
            Environment.SetEnvironmentVariable("G2_RECORDER_DIR", recorder.Dir);
        }

        private static string ExportMp4(string dir)
        {
            string mp4 = Path.Combine(dir, "clip.mp4");
            // Camera index 0; the message only serves as the failure text when success is false.
            GdkExportBridge.RunExport("127.0.0.1", "8016", "admin", "1234", 0, From, To, mp4, out string message, out bool success);
            Assert.True(success, message);
            return mp4;
        }

        /// <summary>frame_00000001.jpg … frame_N.jpg for the span, and jpeg.txt counting N.</summary>
        private static void AssertJpegFrames(string dir)
        {
            int count = Directory.GetFiles(dir, "frame_*.jpg").Length;
            Assert.InRange(count, 100, 125);
            Assert.True(File.Exists(Path.Combine(dir, "frame_00000001.jpg")));
            // The file named with the total count must exist, so the highest number agrees with
            // how many frames were written.
            Assert.True(File.Exists(Path.Combine(dir, "frame_" + count.ToString("D8") + ".jpg")));
            string report = File.ReadAllText(Path.Combine(dir, "jpeg.txt"));
            // Group 1 holds the digits after "Frame count:"; a missing line yields an empty string
            // and fails the comparison.
            Assert.Equal(count.ToString(), Regex.Match(report, @"Frame count:\s+(\d+)").Groups[1].Value);
        }

        [Fact]
        public void Export_to_mp4_covers_the_asked_span_and_writes_its_report()
        {
            string mp4 = ExportMp4(_recorder.NewWorkDir());

            Assert.InRange(Tools.CountFrames(mp4), 100, 125);
            // The report sits next to the MP4 with its extension changed to .txt.
            Assert.Contains("success: True", File.ReadAllText(Path.ChangeExtension(mp4, ".txt")));
        }

        [Fact]
        public void Export_to_jpeg_writes_numbered_frames_and_jpeg_txt()
        {
            string dir = _recorder.NewWorkDir(), jpegDir = Directory.CreateDirectory(Path.Combine(dir, "frames")).FullName;

            GdkExportBridge.RunExport("127.0.0.1", "8016", "admin", "1234", 0, From, To, Path.Combine(dir, "export.mp4"),
                ExportOutputFormat.JpegSequence, jpegDir, JpegQualityPreset.Medium, "dev-1", DateTime.UtcNow, "test",
                null, "NVR", null, null, null, 25f, out string message, out bool success);

            Assert.True(success, message);
            AssertJpegFrames(jpegDir);
        }

        [Fact]
        public void Unwrap_turns_the_exported_clip_file_into_mp4_and_jpeg()
        {
            string dir = _recorder.NewWorkDir(), jpegDir = Directory.CreateDirectory(Path.Combine(dir, "frames")).FullName;
            // The .ccf path comes from the MP4 export into the same directory, so the unwrap
            // depends on that export having run first.
            string ccf = Path.ChangeExtension(ExportMp4(dir), ".ccf"), mp4 = Path.Combine(dir, "local.mp4");

            GdkExportBridge.RunUnwrap(ccf, mp4, Path.ChangeExtension(mp4, ".unwrap.txt"), out bool success, out string message);
            Assert.True(success, message);
            Assert.InRange(Tools.CountFrames(mp4), 100, 125);

            GdkExportBridge.RunUnwrapJpeg(ccf, jpegDir, Path.Combine(dir, "session"), JpegQualityPreset.High,
                null, "Local import", null, null, null, 25f, out success, out message);
            Assert.True(success, message);
            AssertJpegFrames(jpegDir);
        }

        [Fact]
        public void Command_line_runs_only_the_v2_modes_and_rejects_bad_arguments()
        {
            string mp4 = Path.Combine(_recorder.NewWorkDir(), "cli.mp4");
            string login = "--host 127.0.0.1 --user admin --password 1234 --camera 0 --from " + From + " --to " + To + " --output " + mp4;

            // The arguments are split on single spaces, so From, To and the output path must
            // contain no spaces.
            Assert.True(GdkExportBridge.TryRunClipCopyV2Cli((login + " --mode clipcopy-to-mp4-v2").Split(' '), out int exitCode));
            Assert.Equal(0, exitCode);
            Assert.InRange(Tools.CountFrames(mp4), 100, 125);
            // A mode that is not a v2 mode makes the method return false.
            Assert.False(GdkExportBridge.TryRunClipCopyV2Cli((login + " --mode export").Split(' '), out _));
            // A v2 mode is still claimed with bad arguments: a non-numeric camera and no host,
            // times or output end with exit code 2.
            Assert.True(GdkExportBridge.TryRunClipCopyV2Cli(new[] { "--mode", "clipcopy-to-jpeg-v2", "--camera", "x" }, out exitCode));
            Assert.Equal(2, exitCode);
        }
    }
}
