/*
 * Runs one export request through a frame source and an exporter and turns the outcome into an
 * ExportResult. The exporter is begun before the source runs, then completed with the source's
 * summary on success or aborted with the exception message on failure. Any exception after Begin
 * is returned as a failed result rather than thrown, and the decode probe and exporter are
 * disposed in every case.
 */
using System;

namespace tester_app_mp4_exporter
{
    internal sealed class Mp4ExportService
    {
        private readonly GdkSearchFrameSource _source;
        private readonly IMediaExporter _exporter;

        public Mp4ExportService(GdkSearchFrameSource source, IMediaExporter exporter)
        {
            _source = source;
            _exporter = exporter;
        }

        public ExportResult Run(ExportRequest request)
        {
            var result = new ExportResult
            {
                OutputPath = request.OutputPath,
            };

            // Begin is outside the try, so an exception from it reaches the caller without Abort.
            _exporter.Begin(request);
            result.WorkPath = _exporter.WorkPath;
            IVideoDecodeProbe probe = new GdkVideoDecodeProbe(10);
            try
            {
                var summary = _source.Export(request, _exporter, probe);
                summary.WorkPath = _exporter.WorkPath;
                summary.Mp4Muxed = _exporter.ProducesFinalMp4;
                summary.VideoDecodeProbe = probe.Summary;
                _exporter.Complete(summary);
                result.Success = true;
                result.WorkPath = summary.WorkPath;
                result.TotalFrames = summary.TotalFrames;
                result.VideoFrames = summary.VideoFrames;
                result.AudioFrames = summary.AudioFrames;
                // The message depends on whether the exporter reports that it produces a final MP4
                // file.
                result.Message = summary.Mp4Muxed ? "MP4 export completed." : "Recorded frames captured into a prototype work package. MP4 muxing is not implemented yet.";
                return result;
            }
            catch (Exception ex)
            {
                _exporter.Abort(ex.Message);
                result.Success = false;
                result.Message = ex.Message;
                return result;
            }
            finally
            {
                probe.Dispose();
                _exporter.Dispose();
            }
        }
    }
}
