using System;
using System.IO;

namespace MP4Manager.Tests.App
{
    /// <summary>
    /// The app's stores keep their folder under ApplicationData, read once in their static
    /// constructors; under Mono that folder follows XDG_CONFIG_HOME, so it is pointed at a
    /// temporary folder before the first store is touched.
    /// </summary>
    internal static class AppData
    {
        public static readonly string Dir = Redirect();

        private static string Redirect()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mp4manager-appdata-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            return dir;
        }
    }
}
