/*
 * Checks the password-protected ZIP service against the system 7-Zip, which the constructor links
 * into the app folder. Each test gets its own temporary folder, which Dispose deletes. SevenZip
 * runs the command-line tool and returns its exit code and output.
 */
using System;
using System.IO;
using MP4Manager.App.Services;
using MP4Manager.Tests.Tester;
using Xunit;

namespace MP4Manager.Tests.App
{
    /// <summary>Debian's 7-Zip sits where the app looks first: 7zip/7za.exe in the app folder.</summary>
    public class ZipTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "zip-" + Guid.NewGuid().ToString("N"));

        public ZipTests()
        {
            Directory.CreateDirectory(_dir);
            string link = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7zip", "7za.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            // -sf replaces any link left by an earlier run.
            Tools.Run("ln", "-sf /usr/bin/7za \"" + link + "\"");
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private static (int ExitCode, string Output) SevenZip(string arguments) => Tools.Run("7za", arguments);

        [Fact]
        public void Mp4_zip_is_aes_encrypted_and_opens_with_the_password_only()
        {
            string clip = Path.Combine(_dir, "my clip.mp4");
            File.WriteAllText(clip, "clip content");

            string zip = ZipEncryptionService.CreatePasswordProtectedZip(clip, "pa ss\"word", out _);

            // The archive takes the clip's name with .zip in the same folder.
            Assert.Equal(Path.Combine(_dir, "my clip.zip"), zip);
            // The password holds a space and a double quote, escaped here inside one quoted -p
            // argument; -so writes the extracted file to standard output.
            Assert.Equal((0, "clip content"), SevenZip("x -so \"-ppa ss\\\"word\" \"" + zip + "\""));
            Assert.NotEqual(0, SevenZip("t -pwrong \"" + zip + "\"").ExitCode);
            // -slt lists technical details for each entry, including the encryption method.
            Assert.Contains("AES-256", SevenZip("l -slt \"" + zip + "\"").Output);
        }

        [Fact]
        public void Jpeg_folder_zip_takes_the_frames_and_removes_them()
        {
            File.WriteAllText(Path.Combine(_dir, "frame_00000001.jpg"), "1");
            File.WriteAllText(Path.Combine(_dir, "frame_00000002.jpg"), "2");

            string zip = ZipEncryptionService.CreatePasswordProtectedZipFromJpegFolder(_dir, "secret", out string error);

            Assert.True(zip != null, error);
            Assert.Empty(Directory.GetFiles(_dir, "*.jpg"));
            // Both frames extract to standard output one after the other, giving "12".
            Assert.Equal((0, "12"), SevenZip("x -so -psecret \"" + zip + "\""));
            Assert.NotEqual(0, SevenZip("t -pwrong \"" + zip + "\"").ExitCode);
        }
    }
}
