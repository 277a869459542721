/*
 * Burns a text watermark into a synthetic grey clip with the overlay service and checks the result
 * pixel by pixel with ffmpeg. Patch crops a 100x24 area of the first frame to raw 8-bit grey.
 * Difference averages the per-pixel absolute difference between the same patch of two files.
 */
using System;
using System.IO;
using System.Linq;
using MP4Manager.App.Models;
using MP4Manager.App.Services;
using MP4Manager.Tests.Tester;
using Xunit;

namespace MP4Manager.Tests.App
{
    public class OverlayTests
    {
        /// <summary>Grey levels of a 100x24 patch of the first frame.</summary>
        private static byte[] Patch(string mp4, int x, int y)
        {
            // The raw file is named after the clip and x, so patches of the two clips or at the
            // two positions do not overwrite one another.
            string raw = Path.ChangeExtension(mp4, x + ".raw");
            Tools.Run("ffmpeg", "-v error -y -i \"" + mp4 + "\" -frames:v 1 -vf crop=100:24:" + x + ":" + y + " -f rawvideo -pix_fmt gray \"" + raw + "\"");
            return File.ReadAllBytes(raw);
        }

        private static double Difference(string a, string b, int x, int y) => Patch(a, x, y).Zip(Patch(b, x, y), (p, q) => Math.Abs(p - q)).Average();

        [Fact]
        public void Text_watermark_is_burned_into_the_mp4_in_place()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "overlay-" + Guid.NewGuid().ToString("N"))).FullName;
            string original = Path.Combine(dir, "original.mp4"), mp4 = Path.Combine(dir, "export clip.mp4");
            // Two seconds at 25 frames per second gives the 50 frames checked below.
            Tools.Run("ffmpeg", "-v error -f lavfi -i color=c=gray:size=320x240:rate=25 -t 2 -c:v libx264 -pix_fmt yuv420p \"" + original + "\"");
            File.Copy(original, mp4);
            var settings = new OverlaySettings { WatermarkEnabled = true, WatermarkText = "EVIDENCE", WatermarkFontSize = 20, WatermarkOpacity = 100 };

            bool ok = FfmpegOverlayService.TryApplyOverlays(FfmpegOverlayService.ResolveFfmpegExecutable(), mp4, settings,
                true, true, OverlayPosition.TopLeft, OverlayPosition.BottomRight, "NVR", "Camera 1", null, null,
                out string args, out int? exitCode, out string stderr);

            Assert.True(ok && exitCode == 0, args + "\n" + stderr);
            // Only the edited file matches, so the overlay replaces the clip in place and leaves
            // no temporary copy with the same prefix; the space in the name must survive the
            // ffmpeg command line.
            Assert.Equal(new[] { mp4 }, Directory.GetFiles(dir, "export clip*"));
            Assert.Equal(50, Tools.CountFrames(mp4));
            // The top-left patch must differ by at least 20 grey levels on average, while the
            // patch at (200,200) may drift by at most 2.
            Assert.InRange(Difference(original, mp4, 0, 0), 20, 255);
            Assert.InRange(Difference(original, mp4, 200, 200), 0, 2);
            Directory.Delete(dir, true);
        }
    }
}
