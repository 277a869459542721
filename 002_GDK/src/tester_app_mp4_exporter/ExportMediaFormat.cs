/*
 * Declares the export options as enums, plus two disposable interfaces: one for a video decode
 * probe that observes frames and yields a summary, and one for an exporter. The using directive
 * brings in IDisposable, which both interfaces extend.
 */
using System;

namespace tester_app_mp4_exporter
{
    public enum ExportOutputFormat
    {
        Mp4,
        JpegSequence
    }

    internal enum ProbeMode
    {
        Export,
        RouteProbe,
        LegacyProbe,
        ClipCopyProbe,
        UnwrapClipCopy,
        ClipCopyToMp4,
        InspectClipCopy,
        ClipCopyToMp4V2
    }

    internal interface IVideoDecodeProbe : IDisposable
    {
        void Observe(CapturedFrame frame);
        VideoDecodeProbeSummary Summary { get; }
    }

    public enum JpegQualityPreset
    {
        High,
        Medium,
        Low
    }

    internal interface IMediaExporter : IDisposable
    {
        void Begin(ExportRequest request);
        void WriteFrame(CapturedFrame frame);
        void Complete(ExportSessionSummary summary);
        void Abort(string reason);

        string WorkPath { get; }
        bool ProducesFinalMp4 { get; }
    }

    internal enum Mp4VideoMode
    {
        Auto,
        Copy,
        Reencode
    }

    /// <summary>
    /// Backed by byte with explicit values, so casting any other byte value gives an unnamed value
    /// rather than Unknown.
    /// </summary>
    internal enum G2MetadataRecordType : byte
    {
        Unknown = 0,
        Reference = 5,
        Integer = 7,
        Float = 10,
        Blob = 12
    }

    internal enum G2VideoCodecFamily
    {
        Unknown,
        Hevc,
        Avc
    }
}
