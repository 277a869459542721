/*
 * Keeps the application settings as JSON encrypted with Windows DPAPI for the current user, in a
 * settings.dat file under an application-specific folder in the roaming application data. The PIN
 * is encrypted on its own into a Base64 string stored inside those settings. VerifyPin and
 * IsPinEnabled reload the file on every call, so they always reflect the last successful
 * SaveSettings.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using MP4Manager.App.Models;

namespace MP4Manager.App.Services
{
    /// <summary>
    /// Lightweight PIN service — no external dependencies (DPAPI-based encryption).
    /// </summary>
    internal static class PinCodeService
    {
        /// <summary>
        /// Set once by the static constructor, which also creates the folder before any load or
        /// save.
        /// </summary>
        private static readonly string SettingsPath;

        static PinCodeService()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folder = Path.Combine(appData, "TALDETEC MP4 Manager");
            Directory.CreateDirectory(folder);
            SettingsPath = Path.Combine(folder, "settings.dat");
        }

        #region Settings Persistence

        public static AppSettings LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath))
                    return new AppSettings();

                byte[] encrypted = File.ReadAllBytes(SettingsPath);
                // Decryption with CurrentUser scope only succeeds for the same Windows user. Any
                // failure, including a corrupt file or bad JSON, returns fresh defaults instead of
                // throwing.
                byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                using (var stream = new MemoryStream(decrypted))
                {
                    var settings = (AppSettings)serializer.ReadObject(stream) ?? new AppSettings();
                    // Deserialization can leave Overlay null, so it is filled in here to give
                    // callers a non-null overlay section.
                    if (settings.Overlay == null)
                        settings.Overlay = new Models.OverlaySettings();
                    return settings;
                }
            }
            catch
            {
                return new AppSettings();
            }
        }

        public static bool SaveSettings(AppSettings settings)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                using (var stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, settings);
                    byte[] jsonBytes = stream.ToArray();
                    byte[] encrypted = ProtectedData.Protect(jsonBytes, null, DataProtectionScope.CurrentUser);
                    // The whole file is overwritten with the new encrypted blob. Any exception
                    // returns false.
                    File.WriteAllBytes(SettingsPath, encrypted);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region PIN Encryption

        /// <summary>
        /// Encrypt a PIN for storage. Returns Base64-encoded encrypted bytes.
        /// </summary>
        public static string EncryptPin(string pin)
        {
            // An empty PIN is stored as an empty string without encryption; DecryptPin maps it
            // back to empty.
            if (string.IsNullOrEmpty(pin))
                return "";

            byte[] pinBytes = Encoding.UTF8.GetBytes(pin);
            byte[] encrypted = ProtectedData.Protect(pinBytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Decrypt a stored PIN. Returns the plaintext PIN string.
        /// </summary>
        public static string DecryptPin(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                return "";
            try
            {
                byte[] encryptedBytes = Convert.FromBase64String(encrypted);
                byte[] decrypted = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                // Bad Base64 or a failed decryption gives an empty string.
                return "";
            }
        }

        /// <summary>
        /// Verify that the PIN entered matches the stored PIN.
        /// </summary>
        public static bool VerifyPin(string inputPin)
        {
            var settings = LoadSettings();

            // When PIN security is off, any input is accepted.
            if (!settings.PinEnabled)
                return true;

            string storedPin = DecryptPin(settings.EncryptedPin);
            // Plain string equality. If the stored PIN cannot be decrypted, storedPin is empty, so
            // only an empty input matches.
            return inputPin == storedPin;
        }

        /// <summary>
        /// Check if PIN security is currently enabled.
        /// </summary>
        public static bool IsPinEnabled()
        {
            return LoadSettings().PinEnabled;
        }

        #endregion
    }
}
