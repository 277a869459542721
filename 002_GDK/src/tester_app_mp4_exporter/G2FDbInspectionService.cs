using System.IO;
using System.Text;

namespace tester_app_mp4_exporter
{
    /// <summary>
    /// Parses a clip container and turns what the parser found into report text, written to
    /// reportPath when one is given.
    /// </summary>
    internal sealed class G2FDbInspectionService
    {
        public string Run(string ccfPath, string reportPath)
        {
            G2FDbContainerInfo info = new G2FDbHeaderParser().Parse(ccfPath);
            string text = info.ToSummary();
            if (info.ExportMetadata != null)
            {
                text += info.ExportMetadata.ToSummary();
            }

            if (!string.IsNullOrWhiteSpace(reportPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)));
                File.WriteAllText(reportPath, text, Encoding.UTF8);
            }

            return text;
        }
    }
}
