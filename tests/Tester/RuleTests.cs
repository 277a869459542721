using System.IO;
using tester_app_mp4_exporter;
using Xunit;

namespace MP4Manager.Tests.Tester
{
    /// <summary>The rules the tester app's modes rest on: arguments, the container parser, the unwrap's fallback and frame counts.</summary>
    [Collection("recorder")]
    public class RuleTests
    {
        private readonly Recorder _recorder;

        public RuleTests(Recorder recorder)
        {
            _recorder = recorder;
        }

        [Theory]
        [InlineData("--mode sideways", "Invalid --mode value")]
        [InlineData("--mode legacy-probe --host h --user u --camera 0 --from 2026-12-14T10:00:09 --to 2026-12-14T10:00:05 --output o", "--to must be later than --from.")]
        [InlineData("--mode clipcopy-to-jpeg-v2 --host h --user u --camera 0 --from 2026-12-14T10:00:05 --to 2026-12-14T10:00:09 --output o", "Missing required argument: --jpeg-output-dir")]
        [InlineData("--mode export --host h --user u --from 2026-12-14T10:00:05 --to 2026-12-14T10:00:09 --output o", "Missing required argument: --camera")]
        public void Arguments_are_refused_with_the_reason(string arguments, string error)
        {
            Assert.False(ExportCliOptions.TryParse(arguments.Split(' '), out _, out string message));
            Assert.Contains(error, message);
        }

        [Fact]
        public void Parser_refuses_a_file_that_is_not_a_container()
        {
            string raw = Directory.GetFiles(_recorder.Dir, "*.hevc")[0];

            G2FDbContainerInfo info = new G2FDbHeaderParser().Parse(raw);

            Assert.False(info.Valid);
            Assert.False(string.IsNullOrEmpty(info.ParseMessage));
        }

        [Fact]
        public void Parser_leaves_the_time_unset_when_the_header_has_none()
        {
            string file = Path.Combine(_recorder.NewWorkDir(), "untimed.ccf");
            byte[] header = new byte[0x100];
            System.Text.Encoding.ASCII.GetBytes("G2FDb").CopyTo(header, 0);
            File.WriteAllBytes(file, header);

            Assert.Equal(System.DateTime.MinValue, new G2FDbHeaderParser().Parse(file).TimestampUtc);
        }

        [Fact]
        public void Parser_reads_the_aux_header_words_after_the_magic_text()
        {
            byte[] data = new byte[64];
            System.Text.Encoding.ASCII.GetBytes("ClipAuxInfoMagic").CopyTo(data, 0);
            System.BitConverter.GetBytes(7u).CopyTo(data, 20);
            System.BitConverter.GetBytes(9u).CopyTo(data, 24);

            G2MetadataSectionInfo aux = new G2MetadataSectionParser().ParseAuxSection(data, -1, 0);

            Assert.Equal(7u, aux.HeaderValueA);
            Assert.Equal(9u, aux.HeaderValueB);
        }

        [Fact]
        public void Unwrap_fails_with_its_reason_on_a_file_ending_in_a_bare_start_code()
        {
            string dir = _recorder.NewWorkDir();
            string file = Path.Combine(dir, "tail.bin");
            File.WriteAllBytes(file, new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x00, 0x00, 0x00, 0x01 });

            ClipCopyUnwrapResult result = new ClipCopyUnwrapService().Run(file, Path.Combine(dir, "tail.mp4"), null, null, "ffmpeg", Mp4VideoMode.Auto);

            Assert.False(result.Success);
            Assert.Contains("Could not locate", result.Message);
        }

        [Fact]
        public void Unwrap_falls_back_to_the_raw_stream_when_the_file_is_not_a_container()
        {
            string raw = Directory.GetFiles(_recorder.Dir, "*.hevc")[0];
            string mp4 = Path.Combine(_recorder.NewWorkDir(), "raw.mp4");

            ClipCopyUnwrapResult result = new ClipCopyUnwrapService().Run(raw, mp4, null, null, "ffmpeg", Mp4VideoMode.Auto);

            Assert.True(result.Success, result.Message);
            Assert.Equal(500, Tools.CountFrames(mp4));
        }

        [Fact]
        public void Frame_count_validation_allows_only_the_given_difference()
        {
            Assert.Equal(120, JpegFfmpegFrameCounter.TryParseFinalFrameCount("frame=   60 fps=0\rframe=  120 fps=30"));
            Assert.Null(JpegFfmpegFrameCounter.TryParseFinalFrameCount("no progress"));

            Assert.False(JpegFfmpegFrameCounter.ValidateFrameCount(0, null, 0, out _));
            Assert.False(JpegFfmpegFrameCounter.ValidateFrameCount(100, 102, 0, out string message));
            Assert.Contains("102", message);
            Assert.True(JpegFfmpegFrameCounter.ValidateFrameCount(100, 102, 2, out _));
            Assert.True(JpegFfmpegFrameCounter.ValidateFrameCount(100, null, 0, out _));
        }
    }
}
