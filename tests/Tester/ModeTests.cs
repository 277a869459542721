using System.IO;
using System.Linq;
using Xunit;

namespace MP4Manager.Tests.Tester
{
    /// <summary>Each mode of the tester app, started as the README starts it, against the recorder stand-in.</summary>
    [Collection("recorder")]
    public class ModeTests
    {
        private const string Login = "--host 127.0.0.1 --user admin --password 1234 --camera 0 --from 2026-12-14T10:00:05 --to 2026-12-14T10:00:09";

        private readonly Recorder _recorder;
        private readonly string _work;

        public ModeTests(Recorder recorder)
        {
            _recorder = recorder;
            _work = recorder.NewWorkDir();
        }

        private string Out(string name)
        {
            return Path.Combine(_work, name);
        }

        private (int ExitCode, string Output) Tester(string arguments)
        {
            return Tools.Tester(_recorder.Dir, arguments);
        }

        private string DownloadClip(string mode)
        {
            var run = Tester("--mode " + mode + " " + Login + " --output \"" + Out("clip.ccf") + "\" --report \"" + Out("clip.txt") + "\"");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.True(File.Exists(Out("clip.txt")));
            return Out("clip.ccf");
        }

        [Fact]
        public void Export_writes_a_work_package_of_the_span()
        {
            var run = Tester("--mode export " + Login + " --output \"" + Out("export.mp4") + "\"");

            Assert.True(run.ExitCode == 0, run.Output);
            string package = Out("export.mp4.work");
            int frames = File.ReadAllLines(Path.Combine(package, "frames.csv")).Count(l => l.StartsWith("video,"));
            Assert.InRange(frames, 100, 125);
            Assert.Equal(frames, Tools.CountFrames(Path.Combine(package, "video.es")));
        }

        [Fact]
        public void Route_probe_reports_the_device_and_the_symbols_in_the_binaries()
        {
            File.WriteAllText(Out("desktop.dll"), "....clipcopy....export_configuration");
            File.WriteAllText(Out("ios.framework"), "FileTransferChunkData");
            File.WriteAllText(Out("android.so"), "nothing here");

            var run = Tester("--mode route-probe " + Login + " --report \"" + Out("route.txt") + "\" --desktop-gdk \"" + Out("desktop.dll")
                + "\" --ios-framework \"" + Out("ios.framework") + "\" --android-lib \"" + Out("android.so") + "\"");

            Assert.True(run.ExitCode == 0, run.Output);
            string report = File.ReadAllText(Out("route.txt"));
            Assert.Contains("product-name: ", report);
            Assert.DoesNotContain("product-info: unavailable", report);
            Assert.Contains("clipcopy: yes", report);
            Assert.Contains("FileTransferChunkData: yes", report);
            Assert.Contains("requestFileTransfer: no", report);
        }

        [Fact]
        public void Legacy_probe_downloads_a_clip_that_unwraps_to_the_span()
        {
            string clip = DownloadClip("legacy-probe");

            var run = Tester("--mode unwrap-clipcopy --input \"" + clip + "\" --output \"" + Out("legacy.mp4") + "\"");

            Assert.True(run.ExitCode == 0, run.Output);
            Assert.InRange(Tools.CountFrames(Out("legacy.mp4")), 100, 125);
        }

        [Fact]
        public void Clipcopy_probe_downloads_a_clip_that_inspects_as_a_container()
        {
            string clip = DownloadClip("clipcopy-probe");

            var run = Tester("--mode inspect-clipcopy --input \"" + clip + "\" --report \"" + Out("inspect.txt") + "\"");

            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("Hevc", File.ReadAllText(Out("inspect.txt")));
        }

        [Fact]
        public void Inspect_clipcopy_fails_on_a_file_that_is_not_a_container()
        {
            File.WriteAllBytes(Out("plain.bin"), new byte[4096]);

            var run = Tester("--mode inspect-clipcopy --input \"" + Out("plain.bin") + "\"");

            Assert.Equal(1, run.ExitCode);
        }

        [Fact]
        public void Clipcopy_to_mp4_exports_the_span()
        {
            var run = Tester("--mode clipcopy-to-mp4 " + Login + " --output \"" + Out("clip.mp4") + "\"");

            Assert.True(run.ExitCode == 0, run.Output);
            Assert.InRange(Tools.CountFrames(Out("clip.mp4")), 100, 125);
        }

        [Fact]
        public void Clipcopy_to_mp4_v2_exports_the_span()
        {
            var run = Tester("--mode clipcopy-to-mp4-v2 " + Login + " --output \"" + Out("clip.mp4") + "\"");

            Assert.True(run.ExitCode == 0, run.Output);
            Assert.InRange(Tools.CountFrames(Out("clip.mp4")), 100, 125);
        }

        [Fact]
        public void Clipcopy_to_jpeg_v2_writes_one_jpeg_with_exif_a_frame_and_the_report()
        {
            string dir = Out("jpeg");
            var run = Tester("--mode clipcopy-to-jpeg-v2 " + Login + " --output \"" + Out("clip.mp4") + "\" --jpeg-output-dir \"" + dir + "\"");

            Assert.True(run.ExitCode == 0, run.Output);
            string[] jpegs = Directory.GetFiles(dir, "frame_*.jpg").OrderBy(f => f).ToArray();
            Assert.InRange(jpegs.Length, 100, 125);
            Assert.EndsWith("frame_00000001.jpg", jpegs[0]);
            string head = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(jpegs[0]), 0, 64);
            Assert.True(head.IndexOf("JFIF") == 6 && head.IndexOf("Exif") > 6, head);
            Assert.Contains("File pattern:        frame_00000001.jpg", File.ReadAllText(Path.Combine(dir, "jpeg.txt")));
        }

        [Fact]
        public void A_wrong_password_is_a_failed_run_that_says_why()
        {
            var run = Tester("--mode clipcopy-to-mp4-v2 " + Login.Replace("1234", "wrong") + " --output \"" + Out("clip.mp4") + "\"");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("ogin", run.Output);
            Assert.False(File.Exists(Out("clip.mp4")));
        }

        [Fact]
        public void Bad_arguments_end_in_2_with_the_usage_text()
        {
            var run = Tester("--mode clipcopy-to-mp4 --host 127.0.0.1");

            Assert.Equal(2, run.ExitCode);
            Assert.Contains("Missing required argument: --user", run.Output);
            Assert.Contains("--mode <export|", run.Output);
        }
    }
}
