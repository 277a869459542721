/*
 * Stores captured frames in a work folder beside the requested output rather than building an MP4.
 * Video and audio payloads are appended to two raw stream files, each frame gets a CSV index row
 * with its byte offset in its stream, and a status text file records the request and then either
 * the capture summary or an abort reason. Begin must be called first, since it creates the folder
 * and opens all four files that WriteFrame, Complete and Abort use; Dispose closes them.
 * ProducesFinalMp4 always returns false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using GDK;

namespace tester_app_mp4_exporter
{
    internal sealed class PrototypeMp4WorkPackageWriter : IMediaExporter, IDisposable
    {
        private FileStream _videoStream;
        private FileStream _audioStream;
        private StreamWriter _indexWriter;
        private StreamWriter _statusWriter;
        /// <summary>
        /// Running byte counts of each stream file; a frame's index offset is the count taken
        /// before its payload is added.
        /// </summary>
        private long _videoOffset;
        private long _audioOffset;

        public string WorkPath { get; private set; }
        public bool ProducesFinalMp4 { get { return false; } }

        public void Begin(ExportRequest request)
        {
            // A relative output path is resolved against the current directory; for example,
            // out/clip.mp4 leads to a work folder named clip.mp4.work inside out.
            string outputPath = Path.GetFullPath(request.OutputPath);
            string parent = Path.GetDirectoryName(outputPath);
            string name = Path.GetFileName(outputPath);
            // GetDirectoryName gives null for a root path, so the current directory is used as the
            // parent instead.
            if (string.IsNullOrEmpty(parent))
            {
                parent = Directory.GetCurrentDirectory();
            }

            Directory.CreateDirectory(parent);
            WorkPath = Path.Combine(parent, name + ".work");
            // Any existing work folder is deleted with all its contents, so each run starts from
            // empty files.
            if (Directory.Exists(WorkPath))
            {
                Directory.Delete(WorkPath, true);
            }

            Directory.CreateDirectory(WorkPath);

            // FileShare.Read lets other processes read these files while capture is still writing
            // them.
            _videoStream = new FileStream(Path.Combine(WorkPath, "video.es"), FileMode.Create, FileAccess.Write, FileShare.Read);
            _audioStream = new FileStream(Path.Combine(WorkPath, "audio.es"), FileMode.Create, FileAccess.Write, FileShare.Read);
            _indexWriter = new StreamWriter(Path.Combine(WorkPath, "frames.csv"), false, Encoding.UTF8);
            _statusWriter = new StreamWriter(Path.Combine(WorkPath, "status.txt"), false, Encoding.UTF8);

            // The header's column order must match the format string in WriteIndex.
            _indexWriter.WriteLine("kind,device_time,frame_type,decoder,size,width,height,offset,keyframe");
            _statusWriter.WriteLine("Prototype MP4 exporter work package");
            _statusWriter.WriteLine(string.Format("Requested target MP4: {0}", outputPath));
            _statusWriter.WriteLine("Current stage: recorded frame capture only");
            _statusWriter.WriteLine("Mux/encode stage: not implemented yet");
            // Flushing here puts the header lines on disk even if the run ends before Complete or
            // Abort.
            _statusWriter.Flush();
        }

        public void WriteFrame(CapturedFrame frame)
        {
            // Null frames and frames with an empty payload are dropped without an index row or
            // offset change.
            if (frame == null || frame.Payload == null || frame.Payload.Length == 0)
            {
                return;
            }

            // The offset is written before it is advanced; for example, a first video frame of
            // 1200 bytes is indexed at 0 and the next video frame at 1200.
            if (frame.IsVideo)
            {
                _videoStream.Write(frame.Payload, 0, frame.Payload.Length);
                WriteIndex("video", frame, _videoOffset);
                _videoOffset += frame.Payload.Length;
                return;
            }

            if (frame.IsAudio)
            {
                _audioStream.Write(frame.Payload, 0, frame.Payload.Length);
                WriteIndex("audio", frame, _audioOffset);
                _audioOffset += frame.Payload.Length;
                return;
            }

            // Frames that are neither video nor audio get an index row with offset -1, and their
            // payload is not stored.
            WriteIndex("other", frame, -1);
        }

        /// <summary>
        /// Adds the summary to the status file and flushes it; nothing is written if Begin never
        /// ran, and the files stay open until Dispose.
        /// </summary>
        public void Complete(ExportSessionSummary summary)
        {
            if (_statusWriter != null)
            {
                _statusWriter.WriteLine();
                _statusWriter.WriteLine("Capture summary");
                _statusWriter.WriteLine(string.Format("Total frames: {0}", summary.TotalFrames));
                _statusWriter.WriteLine(string.Format("Video frames: {0}", summary.VideoFrames));
                _statusWriter.WriteLine(string.Format("Audio frames: {0}", summary.AudioFrames));
                _statusWriter.WriteLine(string.Format("Video bytes: {0}", summary.VideoBytes));
                _statusWriter.WriteLine(string.Format("Audio bytes: {0}", summary.AudioBytes));
                _statusWriter.WriteLine(string.Format("Effective from: {0}", FormatTime(summary.EffectiveFrom)));
                _statusWriter.WriteLine(string.Format("Effective to: {0}", FormatTime(summary.EffectiveTo)));
                // The decode section appears only when a probe result exists, and null text fields
                // print as empty.
                if (summary.VideoDecodeProbe != null)
                {
                    _statusWriter.WriteLine();
                    _statusWriter.WriteLine("Video decode probe");
                    _statusWriter.WriteLine(string.Format("Observed video frames: {0}", summary.VideoDecodeProbe.ObservedVideoFrames));
                    _statusWriter.WriteLine(string.Format("Attempted keyframes: {0}", summary.VideoDecodeProbe.AttemptedKeyFrames));
                    _statusWriter.WriteLine(string.Format("Successful keyframes: {0}", summary.VideoDecodeProbe.SuccessfulKeyFrames));
                    _statusWriter.WriteLine(string.Format("Failed keyframes: {0}", summary.VideoDecodeProbe.FailedKeyFrames));
                    _statusWriter.WriteLine(string.Format("Skipped keyframes: {0}", summary.VideoDecodeProbe.SkippedKeyFrames));
                    _statusWriter.WriteLine(string.Format("Not enough buffer: {0}", summary.VideoDecodeProbe.NotEnoughBuffer));
                    _statusWriter.WriteLine(string.Format("Needs reinit: {0}", summary.VideoDecodeProbe.NeedsReinit));
                    _statusWriter.WriteLine(string.Format("First success resolution: {0}x{1}", summary.VideoDecodeProbe.FirstSuccessWidth, summary.VideoDecodeProbe.FirstSuccessHeight));
                    _statusWriter.WriteLine(string.Format("First success decoder: {0}", summary.VideoDecodeProbe.FirstSuccessDecoder ?? string.Empty));
                    _statusWriter.WriteLine(string.Format("Last decode failure: {0}", summary.VideoDecodeProbe.LastFailure ?? string.Empty));
                }
                _statusWriter.WriteLine();
                _statusWriter.WriteLine("Next implementation step");
                _statusWriter.WriteLine("Replace this work package writer with:");
                _statusWriter.WriteLine("1. decoder stage (GDK decoder or direct remux probe)");
                _statusWriter.WriteLine("2. video encoder");
                _statusWriter.WriteLine("3. audio transcoder");
                _statusWriter.WriteLine("4. MP4 muxer");
                _statusWriter.Flush();
            }
        }

        /// <summary>
        /// Records the reason in the status file, or "unknown reason" for null, and does nothing if
        /// Begin never ran.
        /// </summary>
        public void Abort(string reason)
        {
            if (_statusWriter != null)
            {
                _statusWriter.WriteLine();
                _statusWriter.WriteLine("Capture aborted");
                _statusWriter.WriteLine(reason ?? "unknown reason");
                _statusWriter.Flush();
            }
        }

        /// <summary>
        /// Each field is set to null after disposal, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_indexWriter != null)
            {
                _indexWriter.Dispose();
                _indexWriter = null;
            }

            if (_statusWriter != null)
            {
                _statusWriter.Dispose();
                _statusWriter = null;
            }

            if (_videoStream != null)
            {
                _videoStream.Dispose();
                _videoStream = null;
            }

            if (_audioStream != null)
            {
                _audioStream.Dispose();
                _audioStream = null;
            }
        }

        /// <summary>
        /// Invariant culture keeps dates and numbers free of locale separators, and the enum fields
        /// print as their names.
        /// </summary>
        private void WriteIndex(string kind, CapturedFrame frame, long offset)
        {
            _indexWriter.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                kind,
                frame.DeviceDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
                frame.FrameType,
                frame.DecoderType,
                frame.Payload.Length,
                frame.Width,
                frame.Height,
                offset,
                frame.IsKeyFrame ? 1 : 0
            ));
        }

        /// <summary>
        /// A missing time gives an empty string; otherwise the same millisecond format as the index
        /// rows is used.
        /// </summary>
        private static string FormatTime(DateTime? time)
        {
            if (!time.HasValue)
            {
                return string.Empty;
            }

            return time.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
