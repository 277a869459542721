/*
 * Maps each JpegQualityPreset to the number FFmpeg takes for MJPEG quality.
 */
using System;
namespace tester_app_mp4_exporter
{
    public static class JpegQualityPresetExtensions
    {
        /// <summary>FFmpeg MJPEG <c>-q:v</c>: lower is higher quality (1 best, 31 worst).</summary>
        public static int ToFfmpegQv(this JpegQualityPreset preset)
        {
            switch (preset)
            {
                case JpegQualityPreset.High:
                    return 2;
                case JpegQualityPreset.Medium:
                    return 5;
                case JpegQualityPreset.Low:
                    return 9;
                // Any other value, such as a cast integer, throws instead of picking a quality.
                default:
                    throw new ArgumentOutOfRangeException("preset", preset, null);
            }
        }
    }
}
