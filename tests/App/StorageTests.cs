/*
 * Round-trips device profiles and PIN settings through the storage services, in the application
 * data folder that the constructor touches via AppData.Dir. The device test also inspects the raw
 * devices.dat bytes. The PIN test checks that verification follows the saved enabled flag.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MP4Manager.App.Models;
using MP4Manager.App.Services;
using Xunit;

namespace MP4Manager.Tests.App
{
    public class StorageTests
    {
        public StorageTests()
        {
            _ = AppData.Dir;
        }

        [Fact]
        public void Device_profiles_round_trip_encrypted_and_keep_at_most_32()
        {
            // Thirty-three profiles, one more than the store keeps.
            var devices = Enumerable.Range(0, 33).Select(i => new DeviceProfile
            {
                Name = "NVR " + i, Host = "nvr" + i + ".example", User = "admin",
                EncryptedPassword = DeviceStorageService.EncryptPassword("secret" + i)
            }).ToList();

            Assert.True(DeviceStorageService.Save(devices));
            List<DeviceProfile> loaded = DeviceStorageService.Load();

            // The first 32 are kept, so index 31 is the last survivor and still carries its
            // original Id, host and password.
            Assert.Equal(32, loaded.Count);
            Assert.Equal(devices[31].Id, loaded[31].Id);
            Assert.Equal("nvr31.example", loaded[31].Host);
            Assert.Equal("secret31", DeviceStorageService.DecryptPassword(loaded[31].EncryptedPassword));
            string stored = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(AppData.Dir, "TALDETEC MP4 Manager", "devices.dat")));
            // The host must not appear as UTF-8 text in the file, so more than the password field
            // is protected on disk.
            Assert.DoesNotContain("nvr31.example", stored);
            // Input that was never protected decrypts to an empty string instead of throwing.
            Assert.Equal("", DeviceStorageService.DecryptPassword("not a protected value"));
        }

        [Fact]
        public void Pin_is_verified_from_saved_settings_only_while_enabled()
        {
            var settings = PinCodeService.LoadSettings();
            settings.PinEnabled = true;
            settings.EncryptedPin = PinCodeService.EncryptPin("4711");
            settings.Overlay.WatermarkText = "Evidence";
            Assert.True(PinCodeService.SaveSettings(settings));

            Assert.True(PinCodeService.IsPinEnabled());
            Assert.True(PinCodeService.VerifyPin("4711"));
            Assert.False(PinCodeService.VerifyPin("4712"));
            Assert.False(PinCodeService.VerifyPin(""));
            Assert.Equal("Evidence", PinCodeService.LoadSettings().Overlay.WatermarkText);

            settings.PinEnabled = false;
            Assert.True(PinCodeService.SaveSettings(settings));
            // With the PIN disabled any entry is accepted, even a wrong one.
            Assert.True(PinCodeService.VerifyPin("4712"));
        }
    }
}
