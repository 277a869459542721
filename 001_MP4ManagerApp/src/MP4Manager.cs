/*
 * Runs a tray-resident WPF app that allows only one running instance, starts a background export
 * task scheduler, puts the main window behind an optional PIN, and exits by itself once no
 * scheduled or running task is left while the window is hidden. Scheduler events are marshalled
 * back to the UI thread. There they raise tray balloons and re-check auto-exit against the task
 * list that TaskStorageService reads from disk. The same code holds XAML value converters,
 * per-user DPAPI-encrypted JSON stores for device profiles and tasks, and helpers that drive an
 * external 7-Zip process to build AES-256 password-protected ZIP archives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Media;

namespace MP4Manager.App
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Tray icon. It is set to null once disposed, so later balloon code skips it through its
        /// null checks.
        /// </summary>
        private NotifyIcon _trayIcon;
        private Services.TaskSchedulerService _scheduler;
        /// <summary>
        /// The named mutex and whether this process owns it. Only the owner may call ReleaseMutex,
        /// so the flag is checked before releasing.
        /// </summary>
        private Mutex _singleInstanceMutex;
        private bool _ownsSingleInstanceMutex;
        /// <summary>
        /// Non-null only while the 3-second auto-exit countdown runs. CheckAutoExit and
        /// ShowMainWindow read it as the "countdown active" flag.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _autoExitTimer;
        /// <summary>
        /// Set once the main window has first been shown. Until then CheckAutoExit does nothing, so
        /// task-list events raised during startup cannot close the app before its window appears.
        /// </summary>
        private bool _startupComplete;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            // With initiallyOwned true, only the process that creates the mutex gets ownership. A
            // second instance sees createdNew false and does not own it.
            _singleInstanceMutex = new Mutex(true, "TALDETEC_MP4_Manager_SingleInstance", out createdNew);
            base.OnStartup(e);
            if (!createdNew)
            {
                // Disposed without ReleaseMutex, because this process never owned the mutex.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                Views.CustomDialog.Show("TALDETEC MP4 Manager is already running.\nCheck the system tray.",
                    "TALDETEC MP4 Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            _ownsSingleInstanceMutex = true;

            // Logs any unhandled exception from any thread. It falls back to the stock MessageBox
            // if the custom dialog itself throws.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                string err = args.ExceptionObject is Exception ex ? ex.ToString() : "Unknown fatal error";
                WriteErrorLog("AppDomain.UnhandledException", err);
                try { Views.CustomDialog.Show(err, "MP4 Manager - Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error); }
                catch { System.Windows.MessageBox.Show(err, "MP4 Manager - Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
            DispatcherUnhandledException += (s, args) =>
            {
                WriteErrorLog("DispatcherUnhandledException", args.Exception.ToString());
                try { Views.CustomDialog.Show(args.Exception.ToString(), "MP4 Manager - Error", MessageBoxButton.OK, MessageBoxImage.Error); }
                catch { System.Windows.MessageBox.Show(args.Exception.ToString(), "MP4 Manager - Error", MessageBoxButton.OK, MessageBoxImage.Error); }
                // Marking the exception handled keeps the app running after a UI-thread exception
                // instead of terminating.
                args.Handled = true;
            };
            try
            {
                int cliExitCode;
                // Command-line mode. If the bridge reports that it handled the arguments, the
                // process ends with the bridge's exit code before any tray icon, scheduler or
                // window exists.
                if (ViewModels.GdkExportBridge.TryRunClipCopyV2Cli(e.Args ?? new string[0], out cliExitCode))
                {
                    Environment.Exit(cliExitCode);
                    return;
                }

                // While no main window exists, closing a dialog such as the PIN prompt would
                // otherwise end the app as the last window closing. Explicit shutdown prevents
                // that until the main window is up.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                _scheduler = new Services.TaskSchedulerService();
                // Shares the scheduler instance with other code through application properties
                // under the key "Scheduler".
                Current.Properties["Scheduler"] = _scheduler;

                _trayIcon = new NotifyIcon();
                // The system icon stays in place if neither the icon file next to the executable
                // nor the embedded resource loads. Any load failure is swallowed.
                _trayIcon.Icon = System.Drawing.SystemIcons.Application;
                try
                {
                    string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");
                    if (File.Exists(iconPath))
                    {
                        _trayIcon.Icon = new System.Drawing.Icon(iconPath);
                    }
                    else
                    {
                        var icoInfo = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
                        if (icoInfo?.Stream != null)
                        {
                            _trayIcon.Icon = new System.Drawing.Icon(icoInfo.Stream);
                        }
                    }
                }
                catch { }
                _trayIcon.Text = "TALDETEC MP4 Manager";
                _trayIcon.Visible = true;
                _trayIcon.DoubleClick += (s, args) => ShowMainWindow();
                var menu = new ContextMenuStrip();
                menu.Items.Add("Open", null, (s, args) => ShowMainWindow());
                menu.Items.Add("Info", null, (s, args) => ShowAboutDialog());
                menu.Items.Add("-");
                // Exit goes through ForceExit, so the scheduler is stopped and the mutex released
                // even while windows are open.
                menu.Items.Add("Exit", null, (s, args) => ForceExit());
                _trayIcon.ContextMenuStrip = menu;

                _scheduler.TaskCompleted += OnTaskCompleted;
                _scheduler.TaskFailed += OnTaskFailed;
                // CheckAutoExit touches windows and the timer, so the event is marshalled onto the
                // UI thread with Invoke.
                _scheduler.TaskListChanged += () => { Dispatcher.Invoke(CheckAutoExit); };
                // Handlers are attached before Start so that events raised as soon as the
                // scheduler runs are not missed.
                _scheduler.Start();

                // A refused or cancelled PIN at startup ends the app through ForceExit, which also
                // stops the scheduler that has already started.
                if (Services.PinCodeService.IsPinEnabled())
                {
                    if (!Views.PinEntryDialog.ShowPinCheck())
                    {
                        ForceExit();
                        return;
                    }
                }

                MainWindow = new Views.MainWindow();
                MainWindow.Show();
                // The flag is set before the shutdown mode changes, so auto-exit checks apply only
                // once the main window is showing.
                _startupComplete = true;
                ShutdownMode = ShutdownMode.OnLastWindowClose;
            }
            catch (Exception ex)
            {
                // A startup failure is logged and shown but the app is not shut down here. What
                // keeps running depends on how far startup got.
                WriteErrorLog("OnStartup", ex.ToString());
                try { Views.CustomDialog.Show(ex.ToString(), "MP4 Manager - Startup Error", MessageBoxButton.OK, MessageBoxImage.Error); }
                catch { System.Windows.MessageBox.Show(ex.ToString(), "MP4 Manager - Startup Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Repeats teardown that ForceExit may already have done. Each step null-checks its
            // field, so a second pass is harmless.
            _autoExitTimer?.Stop();
            _autoExitTimer = null;
            _scheduler?.Dispose();
            if (_trayIcon != null)
            {
                // Hiding before disposing removes the icon from the notification area at once.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            ReleaseSingleInstanceMutex();
            base.OnExit(e);
        }

        /// <summary>
        /// Can be called more than once, from ForceExit and then from OnExit. After the first call
        /// both fields are cleared, so the second call does nothing. ReleaseMutex throws if the
        /// calling thread does not own the mutex, hence the catch.
        /// </summary>
        private void ReleaseSingleInstanceMutex()
        {
            if (_ownsSingleInstanceMutex && _singleInstanceMutex != null)
            {
                try { _singleInstanceMutex.ReleaseMutex(); } catch { }
                _ownsSingleInstanceMutex = false;
            }
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
        }

        private void ShowMainWindow()
        {
            Dispatcher.Invoke(() =>
            {
                // Opening the window stops a running auto-exit countdown, so the app does not
                // exit under the user; a refused PIN starts the check again.
                bool wasCountingDown = _autoExitTimer != null;
                _autoExitTimer?.Stop();
                _autoExitTimer = null;
                // A PIN is asked only when the window is absent, hidden or minimized. Bringing
                // forward a window that is already visible needs none. Example: PIN enabled and
                // window minimized, so the prompt appears.
                bool needsPin = Services.PinCodeService.IsPinEnabled() && (MainWindow == null || !MainWindow.IsVisible || MainWindow.WindowState == WindowState.Minimized);
                // When no main window exists the PIN dialog is the only window. Shutdown mode is
                // made explicit so that closing the dialog does not end the app.
                bool noMainWindow = needsPin && MainWindow == null;
                if (noMainWindow)
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                if (needsPin && !Views.PinEntryDialog.ShowPinCheck())
                {
                    if (noMainWindow)
                        ShutdownMode = ShutdownMode.OnLastWindowClose;
                    // Restarts the countdown only if one was running when Open was clicked. The
                    // user then still gets the pending auto-exit after refusing the PIN.
                    if (wasCountingDown)
                        CheckAutoExit();
                    return;
                }
                if (MainWindow == null)
                    MainWindow = new Views.MainWindow();
                MainWindow.Show();
                MainWindow.WindowState = WindowState.Normal;
                MainWindow.Activate();
                // Restores the normal mode once a main window exists, including after the explicit
                // mode set for a PIN prompt.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
            });
        }

        private void ShowAboutDialog()
        {
            Dispatcher.Invoke(() =>
            {
                // The main window is shown first so the dialog has an owner. A PIN prompt may
                // appear here under the same rules as Open.
                ShowMainWindow();
                Views.AboutDialog.Show(MainWindow);
            });
        }

        /// <summary>
        /// Tears down in order: countdown, scheduler, tray icon, then the mutex, and finally
        /// Shutdown. It runs inside Dispatcher.Invoke, so the mutex is released on the UI thread
        /// that acquired it in OnStartup.
        /// </summary>
        private void ForceExit()
        {
            Dispatcher.Invoke(() =>
            {
                _autoExitTimer?.Stop();
                _autoExitTimer = null;
                _scheduler?.Stop();
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
                ReleaseSingleInstanceMutex();
                Shutdown();
            });
        }

        /// <summary>
        /// Starts a countdown only when startup is complete, the main window is not visible, no
        /// stored task is Scheduled or Running, and no countdown already exists.
        /// </summary>
        private void CheckAutoExit()
        {
            if (!_startupComplete)
                return;
            bool mainWindowVisible = MainWindow != null && MainWindow.IsVisible;
            if (mainWindowVisible)
                return;
            // Reads the persisted task list from disk, not the scheduler's memory. An unreadable
            // file loads as an empty list and so counts as nothing pending.
            bool hasPending = Services.TaskStorageService.Load().Any(t =>
                t.Status == Models.ExportTaskStatus.Scheduled ||
                t.Status == Models.ExportTaskStatus.Running);
            // An existing timer means a countdown is already running. Returning here prevents a
            // second balloon and a second timer.
            if (hasPending || _autoExitTimer != null)
                return;
            if (_trayIcon != null)
            {
                _trayIcon.BalloonTipTitle = "TALDETEC MP4 Manager";
                _trayIcon.BalloonTipText = "All tasks completed, application closing";
                _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
                _trayIcon.ShowBalloonTip(5000);
            }
            // Example: the last task completes at t=0 with the window hidden. The balloon shows
            // and ForceExit runs at about t=3s, unless Open stops the timer first.
            _autoExitTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _autoExitTimer.Tick += (s, args) =>
            {
                // The timer is stopped and cleared before ForceExit so the tick fires only once.
                _autoExitTimer.Stop();
                _autoExitTimer = null;
                ForceExit();
            };
            _autoExitTimer.Start();
        }

        private void OnTaskCompleted(Models.ExportTask task)
        {
            Dispatcher.Invoke(() =>
            {
                if (_trayIcon != null)
                {
                    _trayIcon.BalloonTipTitle = "TALDETEC MP4 Manager";
                    // Only the file-name part of the output path is shown in the balloon.
                    _trayIcon.BalloonTipText = "Export complete: " + Path.GetFileName(task.OutputPath);
                    _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
                    _trayIcon.ShowBalloonTip(5000);
                }
                // A finished task may have been the last pending one, so auto-exit is re-checked
                // after every completion.
                CheckAutoExit();
            });
        }

        private void OnTaskFailed(Models.ExportTask task)
        {
            Dispatcher.Invoke(() =>
            {
                if (_trayIcon != null)
                {
                    _trayIcon.BalloonTipTitle = "TALDETEC MP4 Manager";
                    _trayIcon.BalloonTipText = "Export failed: " + task.DisplayName;
                    _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
                    _trayIcon.ShowBalloonTip(5000);
                }
                // Failed tasks are neither Scheduled nor Running, so a failure can also trigger
                // auto-exit.
                CheckAutoExit();
            });
        }

        /// <summary>
        /// Appends a local-time stamped entry to a log file in the assembly's folder. Every error
        /// is swallowed so that a failed write cannot throw from inside the crash handlers.
        /// </summary>
        private static void WriteErrorLog(string source, string message)
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(App).Assembly.Location) ?? ".";
                string logPath = Path.Combine(dir, "mp4manager_crash.log");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + source + "]" + Environment.NewLine + message + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }
    }
}

namespace MP4Manager.App.Converters
{
    /// <summary>
    /// Maps a bool to Visible or Collapsed. Null or any non-bool value counts as false. A string
    /// parameter "invert", in any case, flips the result. Example: true with "Invert" gives
    /// Collapsed.
    /// </summary>
    public sealed class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool boolValue = value is bool b && b;

            if (parameter is string invertParam && string.Equals(invertParam, "invert", StringComparison.OrdinalIgnoreCase))
            {
                boolValue = !boolValue;
            }

            return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Visible maps back to true. Hidden, Collapsed or a non-Visibility value maps to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                return visibility == Visibility.Visible;
            }

            return false;
        }
    }

    /// <summary>
    /// Treats a bound value and the parameter as equal or not. A null on either side is false.
    /// </summary>
    public sealed class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
            {
                return false;
            }

            // Equals on a boxed enum also compares type. A string parameter such as "Scheduled"
            // therefore never matches an enum value, so the parameter must be of the enum type
            // itself.
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a true value writes the parameter back. False returns DoNothing, so the source
            // keeps its value when another option becomes the checked one.
            if (value is bool isChecked && isChecked && parameter != null)
            {
                return parameter;
            }

            return System.Windows.Data.Binding.DoNothing;
        }
    }

    public sealed class NullToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a non-empty string collapses, including non-null values of
            // other types. Example: 42 gives Collapsed, "" gives Collapsed, "a" gives Visible.
            return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ScheduledToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Visible only for the Scheduled status. Every other status, or a value that is not a
            // status, collapses.
            if (value is Models.ExportTaskStatus status && status == Models.ExportTaskStatus.Scheduled)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

namespace MP4Manager.App.Services
{
    /// <summary>
    /// Stores device profiles as JSON, encrypted with DPAPI for the current Windows user, in
    /// devices.dat under the roaming application-data folder. Load and Save swallow errors and
    /// signal them only through an empty list or false.
    /// </summary>
    internal static class DeviceStorageService
    {
        /// <summary>
        /// Upper bound on how many profiles Save writes.
        /// </summary>
        internal const int MaxDevices = 32;
        private static readonly string StoragePath;

        /// <summary>
        /// Runs once, on first use of the type. It creates the storage folder so that Save can
        /// write without checking.
        /// </summary>
        static DeviceStorageService()
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TALDETEC MP4 Manager");
            System.IO.Directory.CreateDirectory(dir);
            StoragePath = System.IO.Path.Combine(dir, "devices.dat");
        }

        public static System.Collections.Generic.List<Models.DeviceProfile> Load()
        {
            try
            {
                if (!System.IO.File.Exists(StoragePath)) return new System.Collections.Generic.List<Models.DeviceProfile>();
                var encrypted = System.IO.File.ReadAllBytes(StoragePath);
                // CurrentUser scope means only the same Windows user account can decrypt the file.
                // Any other account gets an exception and therefore an empty list.
                var json = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
                // Decrypt and parse failures fall through to the catch below, so a corrupt file
                // looks the same as a missing one, and the next Save overwrites it.
                return DeserializeList(json);
            }
            catch { return new System.Collections.Generic.List<Models.DeviceProfile>(); }
        }

        public static bool Save(System.Collections.Generic.List<Models.DeviceProfile> devices)
        {
            try
            {
                // Keeps the first 32 in list order. Example: 40 profiles saves the first 32 and
                // drops the last 8. Only the local variable is reassigned, so the caller's list is
                // not shortened.
                if (devices.Count > MaxDevices) devices = devices.Take(MaxDevices).ToList();
                var json = SerializeList(devices);
                var data = System.Text.Encoding.UTF8.GetBytes(json);
                var encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                System.IO.File.WriteAllBytes(StoragePath, encrypted);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns base64 text of the DPAPI blob so the secret can be stored inside a JSON string
        /// field. Null or empty input gives "".
        /// </summary>
        public static string EncryptPassword(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            var bytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        }

        public static string DecryptPassword(string encrypted)
        {
            // Null or empty input gives "". Invalid base64 or a blob this user cannot decrypt also
            // gives "", so an empty result does not tell failure apart from an empty password.
            if (string.IsNullOrEmpty(encrypted)) return "";
            try
            {
                var bytes = Convert.FromBase64String(encrypted);
                var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(plain);
            }
            catch { return ""; }
        }

        private static string SerializeList(System.Collections.Generic.List<Models.DeviceProfile> list)
        {
            // Both helpers use the same list type, so what SerializeList writes DeserializeList
            // reads back.
            var ser = new DataContractJsonSerializer(typeof(System.Collections.Generic.List<Models.DeviceProfile>));
            using (var ms = new System.IO.MemoryStream())
            {
                ser.WriteObject(ms, list);
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static System.Collections.Generic.List<Models.DeviceProfile> DeserializeList(string json)
        {
            var ser = new DataContractJsonSerializer(typeof(System.Collections.Generic.List<Models.DeviceProfile>));
            using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            {
                return (ser.ReadObject(ms) as System.Collections.Generic.List<Models.DeviceProfile>)
                    ?? new System.Collections.Generic.List<Models.DeviceProfile>();
            }
        }
    }
}

namespace MP4Manager.App.Services
{
    internal static class ZipEncryptionService
    {
        /// <summary>
        /// Returns the archive path on success. On failure it returns null with a reason in
        /// errorMessage.
        /// </summary>
        public static string CreatePasswordProtectedZip(string inputFilePath, string password, out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrEmpty(inputFilePath) || !File.Exists(inputFilePath))
            {
                errorMessage = "Input file not found.";
                return null;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                errorMessage = "Password is empty.";
                return null;
            }

            // The archive sits next to the input with its extension replaced. Example:
            // C:\v\clip.mp4 gives C:\v\clip.zip.
            string zipPath = Path.ChangeExtension(inputFilePath, ".zip");
            string sevenZipPath = Resolve7ZipPath();
            if (sevenZipPath == null)
            {
                errorMessage = "7-Zip (7z.exe / 7za.exe) not found. Install 7-Zip or place 7za.exe in the app 7zip folder.";
                return null;
            }

            try
            {
                // Deleted first because 7-Zip's "a" command adds to an existing archive rather
                // than replacing it.
                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                // Builds the "a" command: -tzip selects ZIP format, -mem=AES256 selects AES-256
                // encryption for the entries, and -p carries the password.
                string arguments = BuildArguments(password, zipPath, inputFilePath);

                using (var process = System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName = sevenZipPath,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }))
                {
                    if (process == null)
                    {
                        errorMessage = "Could not start 7-Zip.";
                        return null;
                    }

                    var stdout = new System.Text.StringBuilder();
                    var stderr = new System.Text.StringBuilder();
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
                    // Both pipes are read asynchronously before WaitForExit, so the child cannot
                    // block on a full output buffer while this thread waits.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();

                    // The error text joins stderr and then stdout so 7-Zip's own messages reach
                    // the caller.
                    if (process.ExitCode != 0)
                    {
                        errorMessage = "7-Zip failed (exit " + process.ExitCode + "): " + stderr + stdout;
                        return null;
                    }
                }

                // Exit code 0 alone is not trusted. A missing or zero-length archive is also
                // treated as failure.
                if (!File.Exists(zipPath) || new FileInfo(zipPath).Length == 0)
                {
                    errorMessage = "ZIP file was not created.";
                    return null;
                }

                return zipPath;
            }
            catch (Exception ex)
            {
                errorMessage = "ZIP encryption error: " + ex.Message;
                return null;
            }
        }

        public static string CreatePasswordProtectedZipFromJpegFolder(string jpegFolderPath, string password, out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrEmpty(jpegFolderPath) || !Directory.Exists(jpegFolderPath))
            {
                errorMessage = "JPEG folder not found.";
                return null;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                errorMessage = "Password is empty.";
                return null;
            }

            // Get all JPG files
            var jpegFiles = Directory.GetFiles(jpegFolderPath, "*.jpg", SearchOption.TopDirectoryOnly);
            if (jpegFiles.Length == 0)
            {
                errorMessage = "No JPEG files found in folder.";
                return null;
            }

            // The archive is written inside the JPEG folder itself, always as frames.zip,
            // replacing any earlier one.
            string zipPath = Path.Combine(jpegFolderPath, "frames.zip");
            string sevenZipPath = Resolve7ZipPath();
            if (sevenZipPath == null)
            {
                errorMessage = "7-Zip (7z.exe / 7za.exe) not found. Install 7-Zip or place 7za.exe in the app 7zip folder.";
                return null;
            }

            try
            {
                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                // Change working directory to jpegFolderPath so relative paths work
                string arguments = $"a -tzip -mem=AES256 -p{EscapeArg(password)} {EscapeArg(zipPath)} *.jpg";

                using (var process = System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName = sevenZipPath,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = jpegFolderPath
                }))
                {
                    if (process == null)
                    {
                        errorMessage = "Could not start 7-Zip.";
                        return null;
                    }

                    var stdout = new System.Text.StringBuilder();
                    var stderr = new System.Text.StringBuilder();
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        errorMessage = "7-Zip failed (exit " + process.ExitCode + "): " + stderr + stdout;
                        return null;
                    }
                }

                if (!File.Exists(zipPath) || new FileInfo(zipPath).Length == 0)
                {
                    errorMessage = "ZIP file was not created.";
                    return null;
                }

                // Delete loose JPG files after successful ZIP creation
                int deleteFailedCount = 0;
                // Only files from the list captured before zipping are deleted. Each failure is
                // counted instead of stopping the loop.
                foreach (var jpegFile in jpegFiles)
                {
                    try
                    {
                        File.Delete(jpegFile);
                    }
                    catch
                    {
                        deleteFailedCount++;
                    }
                }

                // Success with a warning: the zip path is returned while errorMessage is also set.
                // Callers must judge success by the return value. Example: 3 undeletable files
                // gives "ZIP created, but 3 loose JPG files could not be deleted."
                if (deleteFailedCount > 0)
                    errorMessage = "ZIP created, but " + deleteFailedCount + " loose JPG files could not be deleted.";

                return zipPath;
            }
            catch (Exception ex)
            {
                errorMessage = "ZIP encryption error: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Uses invariant culture, and each value is quoted by EscapeArg so paths with spaces stay
        /// single arguments.
        /// </summary>
        private static string BuildArguments(string password, string zipPath, string inputFilePath)
        {
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "a -tzip -mem=AES256 -p{0} {1} {2}",
                EscapeArg(password),
                EscapeArg(zipPath),
                EscapeArg(inputFilePath));
        }

        /// <summary>
        /// Quotes one value by the Windows command-line parsing rules. Example: a"b becomes "a\"b",
        /// and C:\dir\ becomes "C:\dir\\". Empty input gives a pair of quotes so the argument still
        /// occupies its slot.
        /// </summary>
        private static string EscapeArg(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "\"\"";
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { backslashes++; continue; }
                // A run of backslashes before a quote is doubled, plus one more to escape the
                // quote. Backslashes before any other character are copied as they are.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote.
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Search order: the app's 7zip folder (7za.exe before 7z.exe), then each PATH entry in
        /// order, then two fixed install paths. It returns null if none exists.
        /// </summary>
        private static string Resolve7ZipPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            string[] bundledPaths = new[]
            {
                Path.Combine(baseDir, "7zip", "7za.exe"),
                Path.Combine(baseDir, "7zip", "7z.exe")
            };
            foreach (var p in bundledPaths)
                if (File.Exists(p)) return p;

            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
            // PATH is split on semicolons. Blank entries are skipped and each entry is trimmed
            // before probing.
            foreach (var dir in pathEnv.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                var d = dir.Trim();
                string[] pathCandidates = new[]
                {
                    Path.Combine(d, "7za.exe"),
                    Path.Combine(d, "7z.exe")
                };
                foreach (var p in pathCandidates)
                    if (File.Exists(p)) return p;
            }

            string[] installedPaths = new[]
            {
                @"C:\Program Files\7-Zip\7z.exe",
                @"C:\7zip\7za.exe"
            };
            foreach (var p in installedPaths)
                if (File.Exists(p)) return p;

            return null;
        }
    }
}

namespace MP4Manager.App.Services
{
    /// <summary>
    /// Persists export tasks the same way devices are stored, as user-scoped DPAPI-encrypted JSON
    /// in tasks.dat. It also hands out per-task log file paths.
    /// </summary>
    internal static class TaskStorageService
    {
        private static readonly string StoragePath;

        static TaskStorageService()
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TALDETEC MP4 Manager");
            System.IO.Directory.CreateDirectory(dir);
            StoragePath = System.IO.Path.Combine(dir, "tasks.dat");
        }

        public static System.Collections.Generic.List<Models.ExportTask> Load()
        {
            try
            {
                if (!System.IO.File.Exists(StoragePath)) return new System.Collections.Generic.List<Models.ExportTask>();
                
                var encrypted = System.IO.File.ReadAllBytes(StoragePath);
                var json = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
                
                var ser = new DataContractJsonSerializer(typeof(System.Collections.Generic.List<Models.ExportTask>));
                using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                {
                    // A null deserialization result and every exception both yield an empty list,
                    // which CheckAutoExit reads as no pending tasks.
                    return ser.ReadObject(ms) as System.Collections.Generic.List<Models.ExportTask> 
                        ?? new System.Collections.Generic.List<Models.ExportTask>();
                }
            }
            catch { return new System.Collections.Generic.List<Models.ExportTask>(); }
        }

        /// <summary>
        /// The serializer's UTF-8 bytes are encrypted directly without a string step. The whole
        /// file is replaced on each save; nothing is merged with what is on disk.
        /// </summary>
        public static bool Save(System.Collections.Generic.List<Models.ExportTask> tasks)
        {
            try
            {
                var ser = new DataContractJsonSerializer(typeof(System.Collections.Generic.List<Models.ExportTask>));
                using (var ms = new System.IO.MemoryStream())
                {
                    ser.WriteObject(ms, tasks);
                    var data = ms.ToArray();
                    var encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                    System.IO.File.WriteAllBytes(StoragePath, encrypted);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Creates the logs folder on every call and returns a path per task Id. Example: a task
        /// with Id 7 gives task_7.log.
        /// </summary>
        public static string GetTaskLogPath(Models.ExportTask task)
        {
            var logDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TALDETEC MP4 Manager", "logs");
            System.IO.Directory.CreateDirectory(logDir);
            return System.IO.Path.Combine(logDir, "task_" + task.Id + ".log");
        }
    }

    /// <summary>
    /// Settings record whose members are marked for data contract serialization.
    /// </summary>
    [DataContract]
    internal sealed class AppSettings
    {
        [DataMember]
        public bool PinEnabled { get; set; }

        [DataMember]
        public string EncryptedPin { get; set; } = "";

        [DataMember]
        public Models.OverlaySettings Overlay { get; set; } = new Models.OverlaySettings();

        [DataMember]
        public bool KeepExportArtifacts { get; set; }
    }
}
