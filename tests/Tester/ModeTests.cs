using System.IO;
using Xunit;

namespace MP4Manager.Tests.Tester
{
    [Collection("recorder")]
    public class ModeTests
    {
        private readonly Recorder _recorder;

        public ModeTests(Recorder recorder)
        {
            _recorder = recorder;
        }

        private const string Login = "--host 127.0.0.1 --user admin --password 1234 --camera 0 --from 2026-12-14T10:00:05 --to 2026-12-14T10:00:09";

        [Fact]
        public void Clipcopy_to_mp4_v2_exports_the_asked_span()
        {
            string mp4 = Path.Combine(_recorder.NewWorkDir(), "clip.mp4");
            var run = Tools.Tester(_recorder.Dir, "--mode clipcopy-to-mp4-v2 " + Login + " --output \"" + mp4 + "\"");

            Assert.True(run.ExitCode == 0, run.Output);
            Assert.InRange(Tools.CountFrames(mp4), 100, 125);
        }
    }
}
