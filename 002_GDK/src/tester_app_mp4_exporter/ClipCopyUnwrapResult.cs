/*
 * Holds the outcome of one clipcopy unwrap as public fields with no logic. ClipCopyUnwrapService
 * returns it, and both export services read it to build their reports and decide success.
 */
namespace tester_app_mp4_exporter
{
    internal sealed class ClipCopyUnwrapResult
    {
        public bool Success;
        public string InputPath;
        public string HevcOutputPath;

        public string Mp4OutputPath;

        public string ReportPath;
        public int SelectedNalUnitCount;
        public long HevcBytesWritten;
        public int FfmpegExitCode;
        public Mp4VideoMode RequestedVideoMode;
        public Mp4VideoMode AppliedVideoMode;
        public string Message;
        public int SkippedMetaTagCount;
        public int NormalizedNalUnitCount;
        public int RejectedNalUnitCount;
        public bool UsedFormalParser;
        public string ParsedCameraName;
        public string ParsedProductName;
        public string ParsedDisplayName;
        public G2VideoCodecFamily DetectedVideoCodecFamily;

        public string JpegOutputDirectory;

        /// <summary>
        /// This field is nullable, and the V2 report prints (none) when it has no value.
        /// </summary>
        public int? FfmpegReportedFrameCount;

        public int ActualJpegFileCount;

        public bool JpegValidationPassed;

        public bool FfmpegFrameLineParsed;

        public string JpegFfmpegCommand;

        public long JpegTotalOutputBytes;

        public int ExifProcessedCount;

        public int ExifFailedCount;
    }
}
