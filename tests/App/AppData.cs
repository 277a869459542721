using System;
using System.IO;

namespace MP4Manager.Tests.App
{
    /// <summary>
    /// The app's stores fix their folder under ApplicationData in static constructors; under Mono
    /// that follows XDG_CONFIG_HOME, which is pointed at a temporary folder before first use.
    /// </summary>
    internal static class AppData
    {
        public static readonly string Dir = Redirect();

        private static string Redirect()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mp4manager-appdata-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            // Mono's DPAPI makes its user key on first use without a lock; two first uses at once
            // can leave data protected with a key that is then replaced.
            MP4Manager.App.Services.DeviceStorageService.EncryptPassword("key");
            return dir;
        }
    }
}
