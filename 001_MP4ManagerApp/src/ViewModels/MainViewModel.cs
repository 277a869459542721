/*
 * Holds the main window's bindable state (connection fields, date and time range, camera, saved
 * device profiles, export format and password options) and runs NVR exports and local CCF/CBF
 * unwraps on background threads. Each start method validates input and picks output paths through
 * dialogs on the UI thread. It then copies what the worker needs, sets busy and progress state,
 * and starts a thread. The worker calls GdkExportBridge with console output routed through
 * LogCapture into AppendLog, applies overlays (and, for exports, optional ZIP encryption), and
 * posts results back through UiThread. Busy state lives in _isBusy; only SetBusy changes it, and
 * each worker's finally block resets it after removing temp files. Device profiles and scheduled
 * tasks are read from and saved to their storage services, and the bound collections are replaced
 * whole after each change so that their derived counts are notified.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using MP4Manager.App.Models;
using MP4Manager.App.Services;
using MP4Manager.App.Views;
using Microsoft.Win32;
using tester_app_mp4_exporter;

namespace MP4Manager.App.ViewModels;

/// <summary>
/// View model for the main window. Each setter raises PropertyChanged for itself and for the
/// read-only properties derived from its field, so a new derived property must be notified from the
/// setter of every field it reads.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private string _host = "";
    private string _port = "8016";
    private string _user = "";
    private string _password = "";
    /// <summary>
    /// Both dates start as today in invariant yyyy-MM-dd form, the same format that
    /// TryBuildRangeStrings parses back with TryParseExact; any other format here would fail
    /// validation on the first export.
    /// </summary>
    private string _fromDateText = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private string _toDateText = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// The default range covers the whole day. Times are kept as strings, and TryBuildRangeStrings
    /// accepts them only in exact hh:mm:ss form.
    /// </summary>
    private string _fromTimeOfDay = "00:00:00";
    private string _toTimeOfDay = "23:59:59";
    private CameraItem _selectedCamera;
    private int _progress;
    private string _progressText = "";
    private string _statusText = "";
    private Brush _statusBrush;
    private string _logText = "";
    /// <summary>
    /// Starts true so the bar animates during a run. Each run sets it back to true before its
    /// thread starts, and the worker sets it false only when it writes the final result.
    /// </summary>
    private bool _progressIndeterminate = true;
    private bool _showProgressSection;
    /// <summary>
    /// Changed only through SetBusy, which also refreshes the commands that test it. The export
    /// phase timer reads it so it stops changing the progress text once the run has ended.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Holds either a file path (MP4 or ZIP) or, for JPEG runs, a folder path. DoOpenOutputLocation
    /// tells them apart by checking which of the two exists.
    /// </summary>
    private string _outputFilePath;
    private ObservableCollection<DeviceProfile> _devices = new ObservableCollection<DeviceProfile>();
    private DeviceProfile _selectedDevice;
    private string _deviceName = "";
    /// <summary>
    /// Read once when an export starts. The worker encrypts only when this flag is on and the
    /// copied ExportPassword is not blank.
    /// </summary>
    private bool _usePasswordProtection;
    private string _exportPassword = "";
    private ExportOutputFormat _selectedExportFormat = ExportOutputFormat.Mp4;
    private JpegQualityPreset _selectedJpegQuality = JpegQualityPreset.Medium;
    /// <summary>
    /// Written by DoExport's JPEG branch with the parent folder the user picked. It starts as null
    /// until the first write.
    /// </summary>
    private string _jpegOutputRootFolder;
    /// <summary>
    /// Replaced as a whole by LoadScheduledTasks rather than edited, so HasScheduledTasks and
    /// TaskQueueHeader get notified.
    /// </summary>
    private ObservableCollection<ExportTask> _scheduledTasks = new ObservableCollection<ExportTask>();

    public event PropertyChangedEventHandler PropertyChanged;

    public MainViewModel()
    {
        // Brushes come from application resources; FindBrush returns gray when there is no
        // application or the key is missing.
        _statusBrush = FindBrush("TextSecondaryBrush");
        Cameras = new ObservableCollection<CameraItem>();
        // Sixty-four fixed entries are created. The channel index is zero-based while the display
        // name is one-based, so "Camera 1" carries index 0, and SelectedCamera starts on it.
        for (int i = 0; i < 64; i++)
            Cameras.Add(new CameraItem("Camera " + (i + 1), i));
        _selectedCamera = Cameras[0];

        // Commands whose predicate reads _isBusy are refreshed in SetBusy. OpenOutputLocation is
        // refreshed from the OutputFilePath setter and DeleteDevice from the SelectedDevice
        // setter.
        ExportCommand = new RelayCommand(DoExport, () => !_isBusy);
        UnwrapLocalCommand = new RelayCommand(DoUnwrapLocal, () => !_isBusy);
        OpenOutputLocationCommand = new RelayCommand(DoOpenOutputLocation, () => !string.IsNullOrEmpty(_outputFilePath));
        SaveDeviceCommand = new RelayCommand(DoSaveDevice);
        DeleteDeviceCommand = new RelayCommand(DoDeleteDevice, () => _selectedDevice != null);
        ClearDeviceCommand = new RelayCommand(DoClearDevice);
        ShowScheduleCommand = new RelayCommand(DoShowScheduleDialog, () => !_isBusy);
        CancelTaskCommand = new RelayCommand<ExportTask>(DoCancelTask);
        TogglePasswordCommand = new RelayCommand(DoTogglePassword, () => !_isBusy);

        // Saved devices and pending tasks are loaded once here. Afterwards, scheduler events
        // reload the tasks from storage, while the device list is rebuilt only from the in-memory
        // list after a save or delete.
        LoadDevices();
        LoadScheduledTasks();
        SubscribeToScheduler();
    }

    public ExportOutputFormat SelectedExportFormat
    {
        get => _selectedExportFormat;
        set
        {
            // Returning early on an unchanged value avoids raising four notifications when the
            // radio bindings write the current value back.
            if (_selectedExportFormat == value)
                return;
            _selectedExportFormat = value;
            Notify(nameof(SelectedExportFormat));
            // The three derived flags have no fields of their own and all read
            // _selectedExportFormat, so each must be notified here.
            Notify(nameof(IsMp4FormatSelected));
            Notify(nameof(IsJpegFormatSelected));
            Notify(nameof(ShowJpegQualityCombo));
        }
    }

    public bool IsMp4FormatSelected
    {
        get => _selectedExportFormat == ExportOutputFormat.Mp4;
        // Setting either flag to false picks the other format: unchecking Mp4 selects JpegSequence
        // and unchecking JpegSequence selects Mp4. Through these two flags only those two formats
        // can be reached.
        set => SelectedExportFormat = value ? ExportOutputFormat.Mp4 : ExportOutputFormat.JpegSequence;
    }

    public bool IsJpegFormatSelected
    {
        get => _selectedExportFormat == ExportOutputFormat.JpegSequence;
        set => SelectedExportFormat = value ? ExportOutputFormat.JpegSequence : ExportOutputFormat.Mp4;
    }

    public bool ShowJpegQualityCombo => _selectedExportFormat == ExportOutputFormat.JpegSequence;

    public JpegQualityPreset SelectedJpegQuality
    {
        get => _selectedJpegQuality;
        set
        {
            if (_selectedJpegQuality == value)
                return;
            _selectedJpegQuality = value;
            Notify(nameof(SelectedJpegQuality));
        }
    }

    public string JpegOutputRootFolder
    {
        get => _jpegOutputRootFolder;
        set
        {
            // A null write is stored as "", so a binding reads null only before the first write.
            _jpegOutputRootFolder = value ?? "";
            Notify(nameof(JpegOutputRootFolder));
        }
    }

    public ObservableCollection<DeviceProfile> Devices
    {
        get => _devices;
        private set
        {
            _devices = value;
            Notify(nameof(Devices));
            Notify(nameof(DeviceCountText));
        }
    }

    /// <summary>
    /// MaxDevices is the device limit enforced in DoSaveDevice. Devices is always replaced as a
    /// whole collection, so this count refreshes through the Devices setter.
    /// </summary>
    public string DeviceCountText => (_devices?.Count ?? 0) + "/" + DeviceStorageService.MaxDevices;

    public DeviceProfile SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (_selectedDevice == value)
                return;
            // A non-null selection copies the profile into the form. Setting null keeps the
            // current field values, so DoClearDevice clears them itself after deselecting.
            _selectedDevice = value;
            Notify(nameof(SelectedDevice));
            // Delete is enabled only while a profile is selected, so its state is refreshed on
            // every selection change.
            DeleteDeviceCommand?.RaiseCanExecuteChanged();
            if (value != null)
                ApplyDeviceProfile(value);
        }
    }

    /// <summary>
    /// Used as the profile name on save and as the NVR label on overlays. When it is blank, save
    /// falls back to the host, and JPEG exports fall back to the host as well.
    /// </summary>
    public string DeviceName
    {
        get => _deviceName;
        set { _deviceName = value; Notify(nameof(DeviceName)); }
    }

    public ObservableCollection<CameraItem> Cameras { get; }
    public CameraItem SelectedCamera
    {
        get => _selectedCamera;
        set
        {
            if (_selectedCamera == value)
                return;
            _selectedCamera = value;
            Notify(nameof(SelectedCamera));
        }
    }
    public string Host
    {
        get => _host;
        set { _host = value; Notify(nameof(Host)); }
    }
    public string Port
    {
        get => _port;
        set { _port = value; Notify(nameof(Port)); }
    }
    public string User
    {
        get => _user;
        set { _user = value; Notify(nameof(User)); }
    }
    /// <summary>
    /// Kept as plain text in memory. It is passed through DeviceStorageService.EncryptPassword only
    /// when written into a profile or a scheduled task.
    /// </summary>
    public string Password
    {
        get => _password;
        set { _password = value; Notify(nameof(Password)); }
    }
    public bool UsePasswordProtection
    {
        get => _usePasswordProtection;
        set
        {
            if (_usePasswordProtection == value)
                return;
            _usePasswordProtection = value;
            Notify(nameof(UsePasswordProtection));
        }
    }

    public string ExportPassword
    {
        get => _exportPassword;
        set { _exportPassword = value ?? ""; Notify(nameof(ExportPassword)); }
    }

    /// <summary>
    /// Raised with the new password when a profile is applied or the form is cleared. Setting
    /// Password directly does not raise it.
    /// </summary>
    public event Action<string> PasswordChangedFromViewModel;

    public string FromDateText
    {
        get => _fromDateText;
        set
        {
            _fromDateText = value;
            Notify(nameof(FromDateText));
        }
    }

    public string ToDateText
    {
        get => _toDateText;
        set
        {
            _toDateText = value;
            Notify(nameof(ToDateText));
        }
    }

    public string FromTimeOfDay
    {
        get => _fromTimeOfDay;
        set
        {
            _fromTimeOfDay = value;
            Notify(nameof(FromTimeOfDay));
            // FromTimeDisplay is computed from this field, so it has to be notified here as well.
            Notify(nameof(FromTimeDisplay));
        }
    }

    public string ToTimeOfDay
    {
        get => _toTimeOfDay;
        set
        {
            _toTimeOfDay = value;
            Notify(nameof(ToTimeOfDay));
            Notify(nameof(ToTimeDisplay));
        }
    }

    /// <summary>
    /// Normalises the time to two-digit hours, minutes and seconds; for example "7:5:3" parses and
    /// shows as "07:05:03". Whole days are dropped, so "1.02:00:00" shows "02:00:00". A value that
    /// TimeSpan.TryParse rejects is shown as typed.
    /// </summary>
    public string FromTimeDisplay
    {
        get
        {
            if (TimeSpan.TryParse(_fromTimeOfDay, out var ts))
                return ts.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":" +
                       ts.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" +
                       ts.Seconds.ToString("D2", CultureInfo.InvariantCulture);
            return _fromTimeOfDay;
        }
    }

    /// <summary>
    /// Same formatting as FromTimeDisplay, applied to the To time.
    /// </summary>
    public string ToTimeDisplay
    {
        get
        {
            if (TimeSpan.TryParse(_toTimeOfDay, out var ts))
                return ts.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":" +
                       ts.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" +
                       ts.Seconds.ToString("D2", CultureInfo.InvariantCulture);
            return _toTimeOfDay;
        }
    }

    public bool ShowProgressSection
    {
        get => _showProgressSection;
        private set
        {
            if (_showProgressSection == value)
                return;
            _showProgressSection = value;
            Notify(nameof(ShowProgressSection));
        }
    }

    public bool ProgressIndeterminate
    {
        get => _progressIndeterminate;
        private set
        {
            if (_progressIndeterminate == value)
                return;
            _progressIndeterminate = value;
            Notify(nameof(ProgressIndeterminate));
        }
    }

    /// <summary>
    /// Workers set only 0 (on failure) or 100 (on completion). While a run is in progress the bar
    /// is indeterminate, so no intermediate value is ever written.
    /// </summary>
    public int Progress
    {
        get => _progress;
        private set
        {
            _progress = value;
            Notify(nameof(Progress));
        }
    }

    public string ProgressText
    {
        get => _progressText;
        private set
        {
            _progressText = value;
            Notify(nameof(ProgressText));
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            _statusText = value;
            Notify(nameof(StatusText));
        }
    }

    public Brush StatusBrush
    {
        get => _statusBrush;
        private set
        {
            _statusBrush = value;
            Notify(nameof(StatusBrush));
        }
    }

    public string LogText
    {
        get => _logText;
        private set
        {
            _logText = value;
            Notify(nameof(LogText));
        }
    }

    public string OutputFilePath
    {
        get => _outputFilePath;
        private set
        {
            // Only a real change notifies and refreshes the open-location command. Its button
            // therefore enables once a result path is set and disables when SetFailed or the start
            // of a new run sets null.
            if (_outputFilePath != value)
            {
                _outputFilePath = value;
                Notify(nameof(OutputFilePath));
                OpenOutputLocationCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Read-only for bindings; the field behind it changes only in SetBusy.
    /// </summary>
    public bool IsBusy => _isBusy;

    public RelayCommand ExportCommand { get; }
    public RelayCommand UnwrapLocalCommand { get; }
    public RelayCommand OpenOutputLocationCommand { get; }
    public RelayCommand SaveDeviceCommand { get; }
    public RelayCommand DeleteDeviceCommand { get; }
    public RelayCommand ClearDeviceCommand { get; }
    public RelayCommand ShowScheduleCommand { get; }
    public RelayCommand<ExportTask> CancelTaskCommand { get; }
    public RelayCommand TogglePasswordCommand { get; }

    public ObservableCollection<ExportTask> ScheduledTasks
    {
        get => _scheduledTasks;
        private set
        {
            _scheduledTasks = value;
            Notify(nameof(ScheduledTasks));
            Notify(nameof(HasScheduledTasks));
            Notify(nameof(TaskQueueHeader));
        }
    }

    /// <summary>
    /// Like TaskQueueHeader, this is notified only from the ScheduledTasks setter, which is why
    /// task reloads replace the collection instead of editing it.
    /// </summary>
    public bool HasScheduledTasks => _scheduledTasks != null && _scheduledTasks.Count > 0;

    public string TaskQueueHeader
    {
        get
        {
            var count = _scheduledTasks?.Count ?? 0;
            // For example, three pending tasks give "Task queue (3)"; a null collection counts as
            // 0.
            return "Task queue (" + count + ")";
        }
    }

    // ---- Device list ----
    private void LoadDevices()
    {
        // The loaded list is wrapped in a new collection so the Devices setter fires and
        // DeviceCountText updates.
        var profiles = DeviceStorageService.Load();
        Devices = new ObservableCollection<DeviceProfile>(profiles);
    }

    /// <summary>
    /// Copies a profile into the form, decrypts the stored password into Password, and then passes
    /// it on through PasswordChangedFromViewModel. It does not change SelectedDevice itself.
    /// </summary>
    public void ApplyDeviceProfile(DeviceProfile profile)
    {
        if (profile == null) return;
        DeviceName = profile.Name;
        Host = profile.Host;
        Port = profile.Port;
        User = profile.User;
        Password = DeviceStorageService.DecryptPassword(profile.EncryptedPassword);
        PasswordChangedFromViewModel?.Invoke(Password);
    }

    /// <summary>
    /// If the selected profile is still in the list it is updated in place; otherwise a new profile
    /// is appended, subject to the MaxDevices cap. The whole list is then saved, and the bound
    /// collection is replaced only when Save returns true.
    /// </summary>
    private void DoSaveDevice()
    {
        if (string.IsNullOrWhiteSpace(_host))
        {
            CustomDialog.Show("Enter an NVR IP address first.", "TALDETEC MP4 Manager",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The name falls back to the host, so a blank name with host "nvr1" saves as "nvr1".
        var name = string.IsNullOrWhiteSpace(_deviceName) ? _host : _deviceName;
        // This is a working copy. New profiles are added here, and the bound collection is swapped
        // for it only after a successful save.
        var profiles = new List<DeviceProfile>(Devices);
        var target = _selectedDevice;

        // Contains uses DeviceProfile's equality. A selected profile that is no longer in the list
        // is treated as new and appended.
        if (target != null && profiles.Contains(target))
        {
            target.Name = name;
            target.Host = _host;
            target.Port = _port;
            target.User = _user;
            target.EncryptedPassword = DeviceStorageService.EncryptPassword(_password);
            // LastUsedUtc is stamped only on this update branch; the new-profile initialiser below
            // does not set it.
            target.LastUsedUtc = DateTime.UtcNow;
        }
        else
        {
            // Once Count is at or above MaxDevices no new profile is added, but the selected
            // existing profile can still be updated at the cap.
            if (profiles.Count >= DeviceStorageService.MaxDevices)
            {
                CustomDialog.Show("Maximum of 32 devices reached. Delete an existing device first.", "TALDETEC MP4 Manager",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var newProfile = new DeviceProfile
            {
                Name = name,
                Host = _host,
                Port = _port,
                User = _user,
                EncryptedPassword = DeviceStorageService.EncryptPassword(_password)
            };
            profiles.Add(newProfile);
            target = newProfile;
        }

        if (DeviceStorageService.Save(profiles))
        {
            Devices = new ObservableCollection<DeviceProfile>(profiles);
            // Setting null first gets past the setter's equality check. The re-selection then
            // raises notifications and copies the profile into the form even when target is the
            // object that was already selected.
            SelectedDevice = null;
            SelectedDevice = target;
        }
    }

    /// <summary>
    /// Asks for confirmation, removes the selected profile from a copy, saves, and on success
    /// clears the selection. The connection fields stay filled, because a null selection does not
    /// apply a profile.
    /// </summary>
    private void DoDeleteDevice()
    {
        if (_selectedDevice == null)
            return;

        var result = CustomDialog.Show(
            $"Delete device '{_selectedDevice.Name}'?",
            "TALDETEC MP4 Manager",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (result != System.Windows.MessageBoxResult.Yes)
            return;

        var profiles = new List<DeviceProfile>(Devices);
        // Remove drops the first equal entry. If no entry matches, the unchanged list is still
        // saved.
        profiles.Remove(_selectedDevice);

        if (DeviceStorageService.Save(profiles))
        {
            Devices = new ObservableCollection<DeviceProfile>(profiles);
            SelectedDevice = null;
        }
    }

    /// <summary>
    /// Resets the form to the same defaults as the field initialisers, including port "8016", and
    /// tells listeners the password is now empty.
    /// </summary>
    private void DoClearDevice()
    {
        SelectedDevice = null;
        DeviceName = "";
        Host = "";
        Port = "8016";
        User = "";
        Password = "";
        PasswordChangedFromViewModel?.Invoke("");
    }

    // ---- Scheduler ----
    private void SubscribeToScheduler()
    {
        // The handlers attach only when the application's properties hold a TaskSchedulerService
        // under "Scheduler". All four events simply reload the task list through UiThread, which
        // runs inline on the dispatcher thread and otherwise waits for the dispatcher.
        if (System.Windows.Application.Current?.Properties["Scheduler"] is TaskSchedulerService scheduler)
        {
            scheduler.TaskListChanged += () => UiThread(LoadScheduledTasks);
            scheduler.TaskCompleted += (_) => UiThread(LoadScheduledTasks);
            scheduler.TaskFailed += (_) => UiThread(LoadScheduledTasks);
            scheduler.TaskStarted += (_) => UiThread(LoadScheduledTasks);
        }
    }

    /// <summary>
    /// Reads every stored task and keeps only those that are Scheduled or Running, ordered by
    /// ScheduledStartUtc. Cancelled tasks and tasks in any other state drop out of the queue view.
    /// </summary>
    private void LoadScheduledTasks()
    {
        var tasks = TaskStorageService.Load();
        ScheduledTasks = new ObservableCollection<ExportTask>(
            tasks.Where(t => t.Status == ExportTaskStatus.Scheduled || t.Status == ExportTaskStatus.Running)
                 .OrderBy(t => t.ScheduledStartUtc));
    }

    /// <summary>
    /// Validates the same inputs as an export, asks for the date, time, folder and recurrence,
    /// appends a new ExportTask to the stored tasks, reloads the queue and confirms with a dialog.
    /// </summary>
    private void DoShowScheduleDialog()
    {
        var validationErr = ValidateExportInputs(out var fromTime, out var toTime);
        if (validationErr != null)
        {
            CustomDialog.Show(validationErr, "TALDETEC MP4 Manager",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var result = ScheduleDialog.Show(System.Windows.Application.Current?.MainWindow);
        if (!result.Confirmed)
            return;

        // The schedule date uses the same exact yyyy-MM-dd format as the range dates.
        if (!DateTime.TryParseExact(result.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var scheduleDate))
        {
            CustomDialog.Show("Schedule date must be yyyy-MM-dd.", "TALDETEC MP4 Manager",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (!TryParseScheduleTime(result.Time.Trim(), out var scheduleTime))
        {
            CustomDialog.Show("Schedule time must be HH:mm.", "TALDETEC MP4 Manager",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The folder must already exist; nothing is created here, whereas DoExport creates its
        // save folder.
        if (string.IsNullOrWhiteSpace(result.OutputFolder) || !Directory.Exists(result.OutputFolder))
        {
            CustomDialog.Show("Select a valid output folder.", "TALDETEC MP4 Manager",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // TryParseExact with DateTimeStyles.None gives an unspecified kind, which ToUniversalTime
        // treats as local. For example, 14:30 entered in a zone at UTC+2 is stored as 12:30 UTC.
        var scheduledDateTime = scheduleDate.Date + scheduleTime;
        var scheduledUtc = scheduledDateTime.ToUniversalTime();

        // The file name joins the From date text, the From time with its colons removed and the
        // camera name with spaces replaced. For example, From 08:00:00 on "Camera 3" gives
        // "<date>_080000_Camera_3.mp4".
        string sanitizedCam = (_selectedCamera != null ? _selectedCamera.DisplayName : "Camera").Replace(" ", "_");
        string fileTimeOfDay = _fromTimeOfDay.Replace(":", "");
        string outputFilename = $"{_fromDateText}_{fileTimeOfDay}_{sanitizedCam}.mp4";
        var outputPath = Path.Combine(result.OutputFolder, outputFilename);

        // Any recurrence text other than "Daily" or "Weekly", including null, gives Once.
        ExportTaskRecurrence recurrence = ExportTaskRecurrence.Once;
        if (result.Recurrence == "Daily")
            recurrence = ExportTaskRecurrence.Daily;
        else if (result.Recurrence == "Weekly")
            recurrence = ExportTaskRecurrence.Weekly;

        // The task carries its own copy of the host, port, user and encrypted password next to the
        // device ID. FromTime and ToTime are the validated yyyy-MM-ddTHH:mm:ss strings.
        var task = new ExportTask
        {
            DeviceId = _selectedDevice?.Id,
            DeviceName = _selectedDevice?.Name ?? _host,
            Host = _host,
            Port = _port,
            User = _user,
            EncryptedPassword = DeviceStorageService.EncryptPassword(_password),
            CameraIndex = _selectedCamera != null ? _selectedCamera.ChannelIndex : 0,
            CameraName = _selectedCamera != null ? _selectedCamera.DisplayName : "Camera 1",
            FromTime = fromTime,
            ToTime = toTime,
            OutputPath = outputPath,
            ScheduledStartUtc = scheduledUtc,
            Recurrence = recurrence
        };

        // The stored list is loaded fresh, appended to and written back as a whole.
        var tasks = TaskStorageService.Load();
        tasks.Add(task);
        TaskStorageService.Save(tasks);

        LoadScheduledTasks();

        CustomDialog.Show(
            "Task scheduled for " + scheduledDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "\n" + task.DisplayName,
            "TALDETEC MP4 Manager",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Tries the patterns in order and returns on the first one that parses, so a time with seconds
    /// such as "09:05:30" is accepted as well as "09:05". The caller trims the text before calling;
    /// on failure the time is left as default.
    /// </summary>
    private static bool TryParseScheduleTime(string text, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        foreach (var pattern in new[]
        {
            @"hh\:mm",
            @"h\:mm",
            @"HH\:mm",
            @"H\:mm",
            @"hh\:mm\:ss",
            @"H\:mm\:ss",
        })
        {
            if (TimeSpan.TryParseExact(text, pattern, CultureInfo.InvariantCulture, out time))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only tasks that are still Scheduled can be cancelled. Both the passed instance and the
    /// stored entry are marked, and the reload at the end drops the cancelled task from the queue
    /// view.
    /// </summary>
    private void DoCancelTask(ExportTask task)
    {
        if (task == null || task.Status != ExportTaskStatus.Scheduled)
            return;

        task.Status = ExportTaskStatus.Cancelled;
        var tasks = TaskStorageService.Load();
        var idx = tasks.FindIndex(t => t.Id == task.Id);
        if (idx >= 0 && tasks[idx].Status == ExportTaskStatus.Scheduled)
        {
            // Only the stored entry matched by Id is marked cancelled, and only while it is still
            // Scheduled, so a task the scheduler has started meanwhile is left alone. If the task
            // is no longer stored, nothing is written.
            tasks[idx].Status = ExportTaskStatus.Cancelled;
            TaskStorageService.Save(tasks);
        }
        LoadScheduledTasks();
    }

    /// <summary>
    /// Reads the overlay settings on every call and stops early when neither watermark nor timecode
    /// is enabled. Otherwise it passes the MP4 path, labels and timecode start to the overlay
    /// service and logs its arguments, exit code and stderr. A failure is only logged and the run
    /// still counts as a success.
    /// </summary>
    private void ApplyOverlaysIfNeededForMp4(string mp4Path, DateTime? timecodeStart, string nvrLabel, string camLabel)
    {
        var settings = PinCodeService.LoadSettings();
        var overlay = settings.Overlay ?? new OverlaySettings();
        AppendLog("[overlay] WatermarkEnabled=" + overlay.WatermarkEnabled.ToString() + " TimecodeEnabled=" + overlay.TimecodeEnabled.ToString());

        var watermarkEnabled = overlay.WatermarkEnabled;
        var timecodeEnabled = overlay.TimecodeEnabled;
        // A per-item position overrides the shared Position when set; a null per-item value falls
        // back to the shared one.
        var watermarkPosition = overlay.WatermarkImagePosition ?? overlay.Position;
        var timecodePosition = overlay.TimecodePosition ?? overlay.Position;

        AppendLog("[overlay] effective wmOverride=" + watermarkEnabled + " tcOverride=" + timecodeEnabled);

        if (!watermarkEnabled && !timecodeEnabled)
        {
            AppendLog("[overlay] Skipping overlay: no filters active");
            return;
        }

        // Only the progress text goes through UiThread here, because AppendLog does its own
        // marshalling.
        UiThread(() => { ProgressText = "Applying overlay..."; });

        var ok = FfmpegOverlayService.TryApplyOverlays(
            FfmpegOverlayService.ResolveFfmpegExecutable(),
            mp4Path,
            overlay,
            watermarkEnabled,
            timecodeEnabled,
            watermarkPosition,
            timecodePosition,
            nvrLabel,
            camLabel,
            timecodeStart,
            line => { AppendLog(line); },
            out var argLine,
            out var code,
            out var stderr);

        AppendLog("[overlay] ffmpeg args: " + argLine);
        AppendLog("[overlay] ffmpeg exit code: " + (code.HasValue ? code.Value.ToString(CultureInfo.InvariantCulture) : "(n/a)"));
        AppendLog("[overlay] ffmpeg stderr: " + stderr);
        if (!ok)
            AppendLog("[overlay] WARNING: Overlay step failed; MP4 is unchanged.");
    }

    /// <summary>
    /// Returns a drawtext chain for a text-only overlay. When an image watermark needs a filter
    /// graph, it instead returns null with filterComplexGraph and mapLabel set. A null return with
    /// every out value unset means there is nothing to draw.
    /// </summary>
    private string BuildJpegOverlayChain(
        DateTime? timecodeStart,
        string nvrLabel,
        string camLabel,
        out string filterComplexGraph,
        out string mapLabel,
        out string overlayImagePath,
        out float overlayImageLoopFramerate)
    {
        filterComplexGraph = null;
        mapLabel = null;
        overlayImagePath = null;
        // The loop framerate defaults to 25, and both filter builders below are also given 25.
        overlayImageLoopFramerate = 25f;

        var settings = PinCodeService.LoadSettings();
        var overlay = settings.Overlay ?? new OverlaySettings();

        var watermarkEnabled = overlay.WatermarkEnabled;
        var timecodeEnabled = overlay.TimecodeEnabled;
        var watermarkPosition = overlay.WatermarkImagePosition ?? overlay.Position;
        var timecodePosition = overlay.TimecodePosition ?? overlay.Position;

        if (!watermarkEnabled && !timecodeEnabled)
            return null;

        // The image route needs Image mode and an existing file. If the image file is missing,
        // useImage is false and wmText is false too, so the watermark is left out and only the
        // timecode is drawn when it is enabled.
        var useImage = watermarkEnabled && overlay.WatermarkMode == WatermarkType.Image &&
                       !string.IsNullOrWhiteSpace(overlay.WatermarkImagePath) && File.Exists(overlay.WatermarkImagePath);

        var wmText = watermarkEnabled && overlay.WatermarkMode == WatermarkType.Text;

        if (useImage)
        {
            var graph = FfmpegOverlayService.BuildJpegImageOverlayFilterComplex(overlay, wmText, timecodeEnabled, watermarkPosition, timecodePosition, nvrLabel, camLabel, timecodeStart, 25);
            if (!string.IsNullOrEmpty(graph))
            {
                filterComplexGraph = graph;
                mapLabel = "[outv]";
                overlayImagePath = overlay.WatermarkImagePath;
                overlayImageLoopFramerate = 25f;
                AppendLog("[overlay-jpeg] filter_complex graph with image watermark: " + graph);
                // A null return with a graph set tells the caller to send the complex graph and
                // "[outv]" to the bridge instead of a simple chain.
                return null;
            }

            AppendLog("[overlay-jpeg] Image watermark requested but graph is empty; falling back to drawtext-only.");
        }

        // Reached when no usable image graph exists and neither text watermark nor timecode is on,
        // so there is nothing to draw.
        if (!wmText && !timecodeEnabled)
            return null;

        var chain = FfmpegOverlayService.BuildDrawtextFilterChain(overlay, wmText, timecodeEnabled, watermarkPosition, timecodePosition, nvrLabel, camLabel, timecodeStart, 25);
        AppendLog("[overlay-jpeg] drawtext chain: " + (chain ?? "(none)"));
        return chain;
    }

    // ---- Password protection ----
    private void DoTogglePassword()
    {
        // A confirmed Removed result turns protection off and clears the password, and a non-empty
        // password turns protection on. Confirming with an empty password and without Removed
        // changes nothing.
        var result = PasswordDialog.Show(System.Windows.Application.Current?.MainWindow);
        if (!result.Confirmed)
            return;

        if (result.Removed)
        {
            UsePasswordProtection = false;
            ExportPassword = "";
        }
        else if (!string.IsNullOrEmpty(result.Password))
        {
            UsePasswordProtection = true;
            ExportPassword = result.Password;
        }
    }

    // ---- Export ----
    private void DoExport()
    {
        // Validates and chooses the output location on the UI thread, then passes a copy of every
        // input to ExportWorker on a new thread. After this point the worker reads only Cameras,
        // _isBusy and the stored settings from the instance.
        var validationErr = ValidateExportInputs(out var fromTime, out var toTime);
        if (validationErr != null)
        {
            CustomDialog.Show(validationErr, "TALDETEC MP4 Manager",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var exportFormat = SelectedExportFormat;
        var jpegQuality = SelectedJpegQuality;
        string gdkOutputPath;
        string jpegJobFolder = null;
        string jpegSessionTempRoot = null;

        // In JPEG mode the bridge still receives an MP4 path, but inside a per-run temp folder
        // that the worker deletes afterwards. The frames go to a job folder named by local
        // timestamp and camera, for example "<yyyy-MM-dd_HHmmss>_Camera_3".
        if (exportFormat == ExportOutputFormat.JpegSequence)
        {
            var parentFolder = NativeFolderPicker.ShowDialog(System.Windows.Application.Current?.MainWindow,
                "Select folder for JPEG export");
            if (string.IsNullOrWhiteSpace(parentFolder))
                return;

            JpegOutputRootFolder = parentFolder;
            var cameraFolderName = _selectedCamera != null
                ? SanitizeForPath(_selectedCamera.DisplayName)
                : "Camera_1";
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
            jpegJobFolder = Path.Combine(parentFolder, stamp + "_" + cameraFolderName);
            // The job folder is created before the run and is left on disk whether or not the
            // export succeeds.
            Directory.CreateDirectory(jpegJobFolder);

            // A new GUID folder under the temp path gives each run its own "export.mp4".
            jpegSessionTempRoot = Path.Combine(Path.GetTempPath(), "TALDETEC_MP4_Manager", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(jpegSessionTempRoot);
            gdkOutputPath = Path.Combine(jpegSessionTempRoot, "export.mp4");
        }
        else
        {
            var dialog = new SaveFileDialog
            {
                Filter = "MP4 Video (*.mp4)|*.mp4",
                Title = "Save MP4 as"
            };
            // The default name follows the same pattern as scheduled tasks: From date, From time
            // without colons, and the camera name with underscores.
            string sanitizedCam = (_selectedCamera != null ? _selectedCamera.DisplayName : "Camera").Replace(" ", "_");
            string fileTimeOfDay = _fromTimeOfDay.Replace(":", "");
            string defaultFile = $"{_fromDateText}_{fileTimeOfDay}_{sanitizedCam}.mp4";
            dialog.FileName = defaultFile;
            dialog.OverwritePrompt = true;
            if (dialog.ShowDialog() != true)
                return;

            gdkOutputPath = dialog.FileName;
            // CreateDirectory does nothing when the folder already exists, and a path without a
            // folder part skips the call.
            var outDir = Path.GetDirectoryName(gdkOutputPath);
            if (!string.IsNullOrEmpty(outDir))
                Directory.CreateDirectory(outDir);
        }

        // The UI state is reset before the thread starts. SetBusy(true) disables export, unwrap,
        // scheduling and the password toggle until the worker's finally block calls
        // SetBusy(false).
        SetBusy(true);
        ShowProgressSection = true;
        ProgressIndeterminate = true;
        Progress = 0;
        ClearLog();
        OutputFilePath = null;
        ProgressText = "Connecting to NVR...";
        StatusText = "";
        StatusBrush = FindBrush("TextSecondaryBrush");

        // The fields are copied on the UI thread, so edits made while the export runs do not reach
        // the worker.
        var host = _host;
        var port = _port;
        var user = _user;
        var password = _password;
        var camera = _selectedCamera != null ? _selectedCamera.ChannelIndex : 0;
        var usePassword = _usePasswordProtection;
        var exportPassword = _exportPassword ?? "";
        // The device ID and name are copied with the connection, so they stay the device's whose
        // host and credentials are exported. When no device is selected, "" is sent as the ID.
        var deviceId = _selectedDevice?.Id ?? "";
        var deviceName = _deviceName;

        // The worker runs in a single-threaded apartment as a background thread, so it does not
        // keep the process alive once the application exits.
        var thread = new Thread(() => ExportWorker(
            host, port, user, password, camera, fromTime, toTime,
            exportFormat, gdkOutputPath, jpegJobFolder, jpegQuality, jpegSessionTempRoot,
            usePassword, exportPassword, deviceId, deviceName));
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private void ExportWorker(
        string host,
        string port,
        string user,
        string password,
        int camera,
        string fromTime,
        string toTime,
        ExportOutputFormat exportFormat,
        string gdkOutputPath,
        string jpegOutputDirectory,
        JpegQualityPreset jpegQuality,
        string jpegSessionTempRoot,
        bool usePassword,
        string exportPassword,
        string deviceId,
        string deviceName)
    {
        // Runs the bridge, maps the outcome into UI state and cleans up in finally.
        // exportSucceeded decides whether the MP4 is deleted during cleanup.
        Timer phaseTimer = null;
        var exportSucceeded = false;
        try
        {
            var phaseTick = 0;
            // The phase texts are driven by time, not reported by the bridge: the first tick is at
            // 3 s and then every 6 s. That gives "Downloading" at 3 s, "Extracting" at 9 s and the
            // final text from 15 s on.
            phaseTimer = new Timer(_ => UiThread(() =>
            {
                if (!_isBusy) return;
                switch (++phaseTick)
                {
                    case 1: ProgressText = "Downloading clip..."; break;
                    case 2: ProgressText = "Extracting video..."; break;
                    case >= 3: ProgressText = exportFormat == ExportOutputFormat.JpegSequence
                        ? "Creating JPEG sequence..."
                        : "Creating MP4..."; break;
                }
            }), null, 3000, 6000);

            string resultMessage;
            bool success;
            // During the bridge call, console output goes into LogCapture, so it appears line by
            // line in LogText. Standard output is set to a new auto-flushing writer before the
            // capture is disposed.
            using (var logCapture = new LogCapture(this))
            {
                Console.SetOut(logCapture);
                if (exportFormat == ExportOutputFormat.JpegSequence)
                {
                    var clipStartUtc = DateTime.UtcNow;
                    DateTime? timecodeStart = null;
                    // The parse format matches the strings built by TryBuildRangeStrings, so on
                    // the normal path it succeeds.
                    if (DateTime.TryParseExact(fromTime, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal, out var fromLocalTc))
                    {
                        // The clip start is the requested From time taken as local time and
                        // converted to UTC. If parsing fails it stays at the current UTC time, and
                        // the timecode start stays null.
                        clipStartUtc = fromLocalTc.ToUniversalTime();
                        timecodeStart = fromLocalTc;
                    }

                    // When the device name was blank, the host is used.
                    var nvrLabel = string.IsNullOrWhiteSpace(deviceName) ? host : deviceName;
                    // The default label is one-based, so channel 2 becomes "Camera 3"; the Cameras
                    // entry's name replaces it when the index is in range.
                    var camDisplay = "Camera " + (camera + 1);
                    if (Cameras != null && camera >= 0 && camera < Cameras.Count)
                        camDisplay = Cameras[camera].DisplayName;

                    var jpegOverlayChain = BuildJpegOverlayChain(timecodeStart, nvrLabel, camDisplay,
                        out var jpegFilterComplexGraph, out var jpegMapLabel, out var jpegOverlayImagePath,
                        out var jpegOverlayImageLoop);

                    // The JPEG call also passes the device ID, clip start in UTC, app version
                    // label and the overlay outputs. The MP4 call below passes only the
                    // connection, channel, range and path, and overlays are applied to its result
                    // afterwards.
                    GdkExportBridge.RunExport(
                        host,
                        port,
                        user,
                        password,
                        camera,
                        fromTime,
                        toTime,
                        gdkOutputPath,
                        ExportOutputFormat.JpegSequence,
                        jpegOutputDirectory,
                        jpegQuality,
                        deviceId,
                        clipStartUtc,
                        GetAppVersionLabel(),
                        jpegOverlayChain,
                        nvrLabel,
                        jpegOverlayImagePath,
                        jpegFilterComplexGraph,
                        jpegMapLabel,
                        jpegOverlayImageLoop,
                        out resultMessage,
                        out success);
                }
                else
                {
                    GdkExportBridge.RunExport(host, port, user, password, camera, fromTime, toTime, gdkOutputPath, out resultMessage, out success);
                }
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            }
            // The timer is stopped as soon as the bridge returns, so it cannot overwrite the
            // completion text; setting it to null makes the finally block skip a second dispose.
            phaseTimer?.Dispose();
            phaseTimer = null;

            AppendLog(resultMessage);

            if (exportFormat == ExportOutputFormat.JpegSequence)
            {
                // JPEG success needs both the bridge's flag and the job folder, which was created
                // before the run.
                if (success && Directory.Exists(jpegOutputDirectory))
                {
                    exportSucceeded = true;
                    var finalOutputPath = jpegOutputDirectory;
                    var statusMessage = "JPEG sequence saved to " + jpegOutputDirectory;
                    var notificationMessage = "JPEG export complete: " + Path.GetFileName(jpegOutputDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

                    // Encryption is attempted only when protection is on and the password is not
                    // blank, and the ZIP service is given the whole job folder.
                    if (usePassword && !string.IsNullOrWhiteSpace(exportPassword))
                    {
                        UiThread(() => { ProgressText = "Encrypting..."; });
                        var encZip = ZipEncryptionService.CreatePasswordProtectedZipFromJpegFolder(
                            jpegOutputDirectory, exportPassword, out var encErr);
                        if (encZip != null && File.Exists(encZip))
                        {
                            AppendLog("[password] Created encrypted JPEG ZIP: " + encZip);
                            finalOutputPath = encZip;
                            statusMessage = "Encrypted JPEG ZIP saved to " + encZip;
                            notificationMessage = "JPEG export complete (encrypted): " + Path.GetFileName(encZip);

                            try
                            {
                                // The job folder's "jpeg.txt" is rewritten so that its
                                // file-pattern line describes the ZIP instead of frame files. Any
                                // read or write error is ignored and the encryption result stands.
                                var jpegTxtPath = Path.Combine(jpegOutputDirectory, "jpeg.txt");
                                if (File.Exists(jpegTxtPath))
                                {
                                    var jpegTxt = File.ReadAllText(jpegTxtPath);
                                    var orig = "File pattern:        frame_00000001.jpg";
                                    // This is an ordinal search for the exact line. If the spacing
                                    // differs or no '\n' follows the line, the file is left
                                    // unchanged.
                                    int idx = jpegTxt.IndexOf(orig, StringComparison.Ordinal);
                                    if (idx >= 0)
                                    {
                                        int lineEnd = jpegTxt.IndexOf('\n', idx);
                                        if (lineEnd > idx)
                                        {
                                            var updated = "File pattern:        frames.zip (AES-256 encrypted, contains *.jpg)" + Environment.NewLine
                                                + "ZIP encryption:      applied / toegepast (AES-256 via 7-Zip)" + Environment.NewLine;
                                            // Only the single pattern line is replaced, by two
                                            // lines, each ended by a new line, so the rest of the
                                            // file follows on its own lines.
                                            jpegTxt = jpegTxt.Substring(0, idx) + updated + jpegTxt.Substring(lineEnd + 1);
                                            File.WriteAllText(jpegTxtPath, jpegTxt, new UTF8Encoding(false));
                                        }
                                    }
                                }
                            }
                            catch { }

                            // When a ZIP was produced, a non-empty error is only logged as a
                            // warning, and the ZIP is still reported as the output.
                            if (!string.IsNullOrEmpty(encErr))
                                AppendLog("[password] WARNING: " + encErr);
                        }
                        else
                        {
                            // If encryption fails, the unencrypted folder remains the reported
                            // output.
                            AppendLog("[password] WARNING: JPEG ZIP encryption failed: " + (encErr ?? "unknown"));
                            AppendLog("[password] The unprotected JPEG folder is still available.");
                        }
                    }

                    // All final UI writes happen in one dispatcher call, so status, brush, path
                    // and notification change together.
                    UiThread(() =>
                    {
                        ProgressIndeterminate = false;
                        Progress = 100;
                        ProgressText = "Complete!";
                        StatusText = statusMessage;
                        StatusBrush = FindBrush("SuccessBrush");
                        // This is the job folder or the ZIP path; DoOpenOutputLocation picks
                        // folder or file handling from whichever exists.
                        OutputFilePath = finalOutputPath;
                        ShowWindowsNotification("TALDETEC MP4 Manager", notificationMessage);
                    });
                }
                else
                {
                    UiThread(() =>
                    {
                        ProgressIndeterminate = false;
                        Progress = 0;
                        ProgressText = "Failed";
                        SetFailed("Export failed. Check the log for details.");
                    });
                }
            }
            else if (success && File.Exists(gdkOutputPath))
            {
                // MP4 success needs the bridge's flag and an existing file at the chosen path.
                exportSucceeded = true;
                var outputPathForUi = gdkOutputPath;

                DateTime? mp4Ts = null;
                // Same parse as the JPEG branch, used here only as the overlay timecode start.
                if (DateTime.TryParseExact(fromTime, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out var fromLocalTs))
                    mp4Ts = fromLocalTs;

                var nvrNameMp4 = string.IsNullOrWhiteSpace(deviceName) ? host : deviceName;
                var camDisplayMp4 = "Camera " + (camera + 1);
                if (Cameras != null && camera >= 0 && camera < Cameras.Count)
                    camDisplayMp4 = Cameras[camera].DisplayName;

                // The overlay runs before encryption, so the ZIP contains the overlaid MP4.
                ApplyOverlaysIfNeededForMp4(gdkOutputPath, mp4Ts, nvrNameMp4, camDisplayMp4);

                if (usePassword && !string.IsNullOrWhiteSpace(exportPassword))
                {
                    UiThread(() => { ProgressText = "Encrypting..."; });
                    // On success the plain MP4 is deleted (errors ignored) and the ZIP path
                    // becomes the reported output. On failure the MP4 remains the output.
                    var encryptedPath = ZipEncryptionService.CreatePasswordProtectedZip(gdkOutputPath, exportPassword, out var encryptErr);
                    if (encryptedPath != null && File.Exists(encryptedPath))
                    {
                        try { File.Delete(gdkOutputPath); } catch { }
                        outputPathForUi = encryptedPath;
                        AppendLog("[password] Created encrypted ZIP: " + encryptedPath);
                    }
                    else
                    {
                        AppendLog("[password] WARNING: ZIP encryption failed: " + (encryptErr ?? "unknown"));
                        AppendLog("[password] The unprotected MP4 is still available.");
                    }
                }

                // The size is the file length divided by 1,048,576 and shown with one decimal; for
                // example, 5,767,168 bytes shows "5.5 MB".
                var info = new FileInfo(outputPathForUi);
                UiThread(() =>
                {
                    ProgressIndeterminate = false;
                    Progress = 100;
                    ProgressText = "Complete!";
                    StatusText = "Saved to " + outputPathForUi + " (" + string.Format(CultureInfo.InvariantCulture, "{0:F1} MB", info.Length / (1024.0 * 1024.0)) + ")";
                    StatusBrush = FindBrush("SuccessBrush");
                    OutputFilePath = outputPathForUi;
                    ShowWindowsNotification("TALDETEC MP4 Manager", "Export complete! Saved to " + Path.GetFileName(outputPathForUi));
                });
            }
            else
            {
                UiThread(() =>
                {
                    ProgressIndeterminate = false;
                    Progress = 0;
                    ProgressText = "Failed";
                    SetFailed("Export failed. Check the log for details.");
                });
            }
        }
        catch (Exception ex)
        {
            // Any exception in the steps above, including overlay, encryption or file access, is
            // logged, and the status shows "Failed: " followed by its message.
            AppendLog("ERROR: " + ex.Message);
            UiThread(() =>
            {
                ProgressIndeterminate = false;
                Progress = 0;
                ProgressText = "Failed";
                SetFailed("Failed: " + ex.Message);
            });
        }
        finally
        {
            phaseTimer?.Dispose();
            // The settings are read again here. The JPEG temp root is removed whatever the
            // setting; MP4 sidecars are removed unless KeepExportArtifacts is on.
            var keepExportArtifacts = PinCodeService.LoadSettings().KeepExportArtifacts;
            if (exportFormat == ExportOutputFormat.JpegSequence)
            {
                if (!string.IsNullOrEmpty(jpegSessionTempRoot) && Directory.Exists(jpegSessionTempRoot))
                {
                    // The temp root holds the intermediate "export.mp4" and is deleted with all
                    // its contents, ignoring errors.
                    try { Directory.Delete(jpegSessionTempRoot, true); } catch { }
                }
            }
            else
            {
                // When artifacts are not kept, sidecar files next to the MP4 are removed, and the
                // MP4 too if the export failed. When they are kept, only a failed MP4 is removed.
                if (!keepExportArtifacts)
                    TryDeleteIntermediateArtifacts(gdkOutputPath, deleteMp4: !exportSucceeded);
                else if (!exportSucceeded && File.Exists(gdkOutputPath))
                {
                    try { File.Delete(gdkOutputPath); } catch { }
                }
            }

            // Busy is cleared last, after cleanup, so a new run cannot start while files are still
            // being deleted.
            UiThread(() => SetBusy(false));
        }
    }

    /// <summary>
    /// A folder opens in Explorer, while a file opens its folder with the file selected via
    /// "/select,". The path is quoted so spaces survive, and launch errors are ignored.
    /// </summary>
    private void DoOpenOutputLocation()
    {
        if (string.IsNullOrEmpty(_outputFilePath))
            return;
        try
        {
            if (Directory.Exists(_outputFilePath))
                Process.Start("explorer.exe", "\"" + _outputFilePath + "\"");
            else if (File.Exists(_outputFilePath))
                Process.Start("explorer.exe", "/select,\"" + _outputFilePath + "\"");
        }
        catch { }
    }

    /// <summary>
    /// Shows a tray balloon from a temporary NotifyIcon created on the UI thread. Any exception
    /// while creating it is swallowed, so a notification problem does not change the displayed
    /// result.
    /// </summary>
    private void ShowWindowsNotification(string title, string message)
    {
        UiThread(() =>
        {
            try
            {
                var notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = System.Drawing.SystemIcons.Information,
                    Visible = true,
                    BalloonTipTitle = title,
                    BalloonTipText = message,
                    BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info
                };
                notifyIcon.ShowBalloonTip(5000);
                // The tray icon is hidden and disposed 6 s later, 1 s after the 5 s balloon
                // timeout, so the notification can stay on screen before the icon goes. The
                // callback disposes its own timer, and that reference keeps the timer from being
                // collected before it fires.
                Timer hideTimer = null;
                hideTimer = new Timer(_ =>
                {
                    try { notifyIcon.Visible = false; notifyIcon.Dispose(); } catch { }
                    hideTimer.Dispose();
                }, null, 6000, Timeout.Infinite);
            }
            catch { }
        });
    }

    // ---- Drag & drop ----
    public void UnwrapDroppedFile(string inputPath)
    {
        // Public entry point for a dropped file. No command predicate guards it, so it returns
        // here while a run is busy.
        if (_isBusy)
            return;

        // From here the setup matches DoUnwrapLocal: pick the output, reset the UI, then start
        // UnwrapWorker with the chosen paths.
        var exportFormat = SelectedExportFormat;
        var jpegQuality = SelectedJpegQuality;
        string outputPathOrTempBase;
        string jpegJobFolder = null;
        string jpegSessionTempRoot = null;

        if (exportFormat == ExportOutputFormat.JpegSequence)
        {
            var parentFolder = NativeFolderPicker.ShowDialog(System.Windows.Application.Current?.MainWindow,
                "Select folder for JPEG export");
            if (string.IsNullOrWhiteSpace(parentFolder))
                return;

            // The job folder is named from the input file name without its extension, with invalid
            // characters and spaces replaced; for example, "clip 01.ccf" gives "<stamp>_clip_01".
            var rawName = Path.GetFileNameWithoutExtension(inputPath);
            var safeName = SanitizeForPath(rawName);
            if (string.IsNullOrEmpty(safeName))
                safeName = "import";
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
            jpegJobFolder = Path.Combine(parentFolder, stamp + "_" + safeName);
            Directory.CreateDirectory(jpegJobFolder);

            jpegSessionTempRoot = Path.Combine(Path.GetTempPath(), "TALDETEC_MP4_Manager", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(jpegSessionTempRoot);
            outputPathOrTempBase = Path.Combine(jpegSessionTempRoot, "unwrap.mp4");
        }
        else
        {
            // The default save name keeps the input's base name with ".mp4", so "clip01.ccf"
            // becomes "clip01.mp4".
            var saveName = Path.ChangeExtension(Path.GetFileName(inputPath), ".mp4");
            var saveDialog = new SaveFileDialog
            {
                Filter = "MP4 Video (*.mp4)|*.mp4",
                Title = "Save MP4 as",
                FileName = saveName
            };
            if (saveDialog.ShowDialog() != true)
                return;
            outputPathOrTempBase = saveDialog.FileName;
        }

        SetBusy(true);
        ShowProgressSection = true;
        ProgressIndeterminate = true;
        Progress = 0;
        ProgressText = "Extracting video...";
        ClearLog();
        OutputFilePath = null;
        StatusText = "";
        StatusBrush = FindBrush("TextSecondaryBrush");

        // The thread gets the paths, format and quality. UnwrapWorker reads the device name from
        // the field when it builds overlay labels.
        var thread = new Thread(() => UnwrapWorker(inputPath, outputPathOrTempBase, exportFormat, jpegJobFolder, jpegSessionTempRoot, jpegQuality));
        thread.IsBackground = true;
        thread.Start();
    }

    // ---- CCF / CBF Unwrap (local) ----
    private void DoUnwrapLocal()
    {
        // Picks a CCF or CBF file first, then prepares output exactly as UnwrapDroppedFile does.
        // The command is disabled while busy.
        var openDialog = new OpenFileDialog
        {
            Filter = "TALDETEC Clipcopy (*.ccf;*.cbf)|*.ccf;*.cbf|All files (*.*)|*.*",
            Title = "Select a CCF or CBF file"
        };
        if (openDialog.ShowDialog() != true)
            return;

        var inputPath = openDialog.FileName;
        var exportFormat = SelectedExportFormat;
        var jpegQuality = SelectedJpegQuality;
        string outputPathOrTempBase;
        string jpegJobFolder = null;
        string jpegSessionTempRoot = null;

        if (exportFormat == ExportOutputFormat.JpegSequence)
        {
            var parentFolder = NativeFolderPicker.ShowDialog(System.Windows.Application.Current?.MainWindow,
                "Select folder for JPEG export");
            if (string.IsNullOrWhiteSpace(parentFolder))
                return;

            var rawName = Path.GetFileNameWithoutExtension(inputPath);
            var safeName = SanitizeForPath(rawName);
            if (string.IsNullOrEmpty(safeName))
                safeName = "import";
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
            jpegJobFolder = Path.Combine(parentFolder, stamp + "_" + safeName);
            Directory.CreateDirectory(jpegJobFolder);

            jpegSessionTempRoot = Path.Combine(Path.GetTempPath(), "TALDETEC_MP4_Manager", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(jpegSessionTempRoot);
            outputPathOrTempBase = Path.Combine(jpegSessionTempRoot, "unwrap.mp4");
        }
        else
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = "MP4 Video (*.mp4)|*.mp4",
                Title = "Save MP4 as",
                FileName = Path.ChangeExtension(Path.GetFileName(inputPath), ".mp4")
            };
            if (saveDialog.ShowDialog() != true)
                return;
            outputPathOrTempBase = saveDialog.FileName;
        }

        SetBusy(true);
        ShowProgressSection = true;
        ProgressIndeterminate = true;
        Progress = 0;
        ProgressText = "Extracting video...";
        ClearLog();
        OutputFilePath = null;
        StatusText = "";
        StatusBrush = FindBrush("TextSecondaryBrush");

        var thread = new Thread(() => UnwrapWorker(inputPath, outputPathOrTempBase, exportFormat, jpegJobFolder, jpegSessionTempRoot, jpegQuality));
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Runs a local unwrap through the bridge and reports the result. In JPEG mode the temp root is
    /// deleted in finally; in MP4 mode the result and its ".unwrap.txt" log stay next to the chosen
    /// path.
    /// </summary>
    private void UnwrapWorker(string inputPath, string outputMp4OrTempBase, ExportOutputFormat exportFormat,
        string jpegJobFolder, string jpegSessionTempRoot, JpegQualityPreset jpegQuality)
    {
        try
        {
            AppendLog("Input: " + inputPath);
            AppendLog("Output: " + (exportFormat == ExportOutputFormat.JpegSequence ? jpegJobFolder : outputMp4OrTempBase));
            AppendLog("");

            bool success;
            string message;

            if (exportFormat == ExportOutputFormat.JpegSequence)
            {
                UiThread(() => { ProgressText = "Creating JPEG sequence..."; });
                DateTime? timecodeStart = null;
                try
                {
                    // The overlay timecode starts at the input file's last write time in local
                    // time. If that cannot be read, it stays null.
                    if (!string.IsNullOrEmpty(inputPath) && File.Exists(inputPath))
                        timecodeStart = File.GetLastWriteTime(inputPath);
                }
                catch { }

                // A blank device name labels the overlay "Local import"; the camera label is the
                // input's file name.
                var nvrLabel = string.IsNullOrWhiteSpace(_deviceName) ? "Local import" : _deviceName;
                var camLabel = Path.GetFileName(inputPath) ?? "CCF/CBF";
                var jpegOverlayChain = BuildJpegOverlayChain(timecodeStart, nvrLabel, camLabel,
                    out var jpegFilterComplexGraph, out var jpegMapLabel, out var jpegOverlayImagePath,
                    out var jpegOverlayImageLoop);

                using (var logCapture = new LogCapture(this))
                {
                    Console.SetOut(logCapture);
                    GdkExportBridge.RunUnwrapJpeg(
                        inputPath,
                        jpegJobFolder,
                        outputMp4OrTempBase,
                        jpegQuality,
                        jpegOverlayChain,
                        nvrLabel,
                        jpegOverlayImagePath,
                        jpegFilterComplexGraph,
                        jpegMapLabel,
                        jpegOverlayImageLoop,
                        out success,
                        out message);
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                }
            }
            else
            {
                UiThread(() => { ProgressText = "Creating MP4..."; });
                // The unwrap log sits next to the output with ".unwrap.txt" in place of the
                // extension, so "clip.mp4" gets "clip.unwrap.txt".
                var logPath = Path.ChangeExtension(outputMp4OrTempBase, ".unwrap.txt");
                using (var logCapture = new LogCapture(this))
                {
                    Console.SetOut(logCapture);
                    GdkExportBridge.RunUnwrap(inputPath, outputMp4OrTempBase, logPath, out success, out message);
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                }
            }

            AppendLog("");
            AppendLog("Success: " + success);
            AppendLog("Message: " + message);

            if (exportFormat == ExportOutputFormat.JpegSequence)
            {
                // Success means the bridge's flag plus an existing job folder; the folder was
                // created before the thread started.
                if (success && Directory.Exists(jpegJobFolder))
                {
                    UiThread(() =>
                    {
                        ProgressIndeterminate = false;
                        Progress = 100;
                        ProgressText = "Complete!";
                        StatusText = "JPEG sequence saved to " + jpegJobFolder;
                        StatusBrush = FindBrush("SuccessBrush");
                        OutputFilePath = jpegJobFolder;
                    });
                }
                else
                {
                    UiThread(() =>
                    {
                        ProgressIndeterminate = false;
                        Progress = 0;
                        ProgressText = "Failed";
                        SetFailed("Unwrap failed: " + (message ?? "Unknown error"));
                    });
                }
            }
            else if (success && File.Exists(outputMp4OrTempBase))
            {
                DateTime? localTimestamp = null;
                try
                {
                    if (!string.IsNullOrEmpty(inputPath) && File.Exists(inputPath))
                        localTimestamp = File.GetLastWriteTime(inputPath);
                }
                catch { }

                var nvrNameLocal = string.IsNullOrWhiteSpace(_deviceName) ? "Local import" : _deviceName;
                var camNameLocal = Path.GetFileName(inputPath);
                if (string.IsNullOrEmpty(camNameLocal))
                    camNameLocal = "CCF/CBF";

                // Overlays are applied only after a successful unwrap, using the same label
                // fallbacks as the JPEG branch.
                ApplyOverlaysIfNeededForMp4(outputMp4OrTempBase, localTimestamp, nvrNameLocal, camNameLocal);

                UiThread(() =>
                {
                    ProgressIndeterminate = false;
                    Progress = 100;
                    ProgressText = "Complete!";
                    StatusText = "Saved to " + outputMp4OrTempBase;
                    StatusBrush = FindBrush("SuccessBrush");
                    OutputFilePath = outputMp4OrTempBase;
                });
            }
            else
            {
                UiThread(() =>
                {
                    ProgressIndeterminate = false;
                    Progress = 0;
                    ProgressText = "Failed";
                    SetFailed("Unwrap failed: " + (message ?? "Unknown error"));
                });
            }
        }
        catch (Exception ex)
        {
            AppendLog("ERROR: " + ex.Message);
            UiThread(() =>
            {
                ProgressIndeterminate = false;
                Progress = 0;
                ProgressText = "Failed";
                SetFailed("Failed: " + ex.Message);
            });
        }
        finally
        {
            // Only the JPEG session temp root is removed here; it holds the intermediate
            // "unwrap.mp4".
            if (exportFormat == ExportOutputFormat.JpegSequence &&
                !string.IsNullOrEmpty(jpegSessionTempRoot) &&
                Directory.Exists(jpegSessionTempRoot))
            {
                try { Directory.Delete(jpegSessionTempRoot, true); } catch { }
            }

            UiThread(() => SetBusy(false));
        }
    }

    /// <summary>
    /// Returns null on success, or else the message of the first check that fails. The checks run
    /// in order (host, user, password, port, camera, then the range), so only one problem is
    /// reported at a time.
    /// </summary>
    private string ValidateExportInputs(out string fromTime, out string toTime)
    {
        fromTime = null;
        toTime = null;
        if (string.IsNullOrWhiteSpace(_host))
            return "NVR IP is required.";
        if (string.IsNullOrWhiteSpace(_user))
            return "Username is required.";
        if (string.IsNullOrWhiteSpace(_password))
            return "Password is required.";
        // The port must parse as an unsigned 16-bit number, so 0 to 65535 pass while "70000" or
        // "-1" fail.
        if (!ushort.TryParse(_port, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            return "Port must be a valid number.";
        if (_selectedCamera == null)
            return "Select a camera.";
        // The ok flag is discarded, because a null message already means the range strings were
        // built.
        return TryBuildRangeStrings(out fromTime, out toTime, out _);
    }

    /// <summary>
    /// Builds the invariant From and To strings from the date and time fields. The ok flag is true
    /// exactly when the return value is null.
    /// </summary>
    private string TryBuildRangeStrings(out string fromTime, out string toTime, out bool ok)
    {
        fromTime = null;
        toTime = null;
        ok = false;

        if (string.IsNullOrWhiteSpace(_fromDateText))
            return "From date is required (yyyy-MM-dd).";
        if (string.IsNullOrWhiteSpace(_toDateText))
            return "To date is required (yyyy-MM-dd).";

        if (!DateTime.TryParseExact(_fromDateText.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fromDate))
            return "From date must be a valid date (yyyy-MM-dd).";
        if (!DateTime.TryParseExact(_toDateText.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var toDate))
            return "To date must be a valid date (yyyy-MM-dd).";

        // The time of day must be exactly HH:mm:ss, so a bare number such as "7" is refused
        // rather than read as days.
        if (!TimeSpan.TryParseExact(_fromTimeOfDay, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var fromTod))
            return "From time must be HH:mm:ss";
        if (!TimeSpan.TryParseExact(_toTimeOfDay, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var toTod))
            return "To time must be HH:mm:ss";

        // Each end combines its parsed date with its time of day. To must be strictly later, so
        // From and To both at 10:00:00 on the same day is refused, while one second apart passes.
        var fromDt = fromDate.Date + fromTod;
        var toDt = toDate.Date + toTod;

        if (toDt <= fromDt)
            return "To must be later than From.";

        // The strings use a literal 'T' and carry no offset; the workers parse them back as local
        // time.
        fromTime = fromDt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        toTime = toDt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        ok = true;
        return null;
    }

    /// <summary>
    /// Clearing the path also disables the open-location command; the text is then shown in the
    /// error brush.
    /// </summary>
    private void SetFailed(string text)
    {
        OutputFilePath = null;
        StatusText = text;
        StatusBrush = FindBrush("ErrorBrush");
    }

    /// <summary>
    /// Workers reach this through UiThread. It raises CanExecuteChanged on every command whose
    /// predicate reads _isBusy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        Notify(nameof(IsBusy));
        ExportCommand.RaiseCanExecuteChanged();
        UnwrapLocalCommand.RaiseCanExecuteChanged();
        ShowScheduleCommand?.RaiseCanExecuteChanged();
        TogglePasswordCommand?.RaiseCanExecuteChanged();
    }

    private void ClearLog()
    {
        LogText = "";
    }

    /// <summary>
    /// Callable from worker threads. The append runs on the dispatcher thread, and from a worker it
    /// waits until the UI has appended, so lines from one thread keep their order.
    /// </summary>
    internal void AppendLog(string line)
    {
        UiThread(() => { LogText += line + Environment.NewLine; });
    }

    /// <summary>
    /// Runs the action inline on the dispatcher thread and otherwise through the synchronous
    /// Dispatcher.Invoke, so the calling worker blocks until it finishes. With no application or
    /// dispatcher, the action is not run.
    /// </summary>
    private void UiThread(Action action)
    {
        if (System.Windows.Application.Current?.Dispatcher != null)
        {
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                action();
            else
                System.Windows.Application.Current.Dispatcher.Invoke(action);
        }
    }

    /// <summary>
    /// A resource stored under the key that is not a Brush yields null from the as cast.
    /// </summary>
    private Brush FindBrush(string key)
    {
        if (System.Windows.Application.Current != null && System.Windows.Application.Current.Resources.Contains(key))
            return System.Windows.Application.Current.Resources[key] as Brush;
        return System.Windows.Media.Brushes.Gray;
    }

    private void Notify([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Builds the label handed to the JPEG export from the assembly's informational version. If the
    /// attribute is missing or reading it throws, a fixed label is returned.
    /// </summary>
    private static string GetAppVersionLabel()
    {
        try
        {
            var attrs = typeof(MainViewModel).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            if (attrs != null && attrs.Length > 0 && attrs[0] is AssemblyInformationalVersionAttribute aiv)
                return "TALDETEC MP4 Manager v" + aiv.InformationalVersion;
        }
        catch { }

        return "TALDETEC MP4 Manager v1.3.0";
    }

    /// <summary>
    /// Replaces each invalid file-name character and each space with '_', keeping the length, so
    /// "Cam 1/2" becomes "Cam_1_2". Null or blank input gives "unknown".
    /// </summary>
    private static string SanitizeForPath(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return "unknown";

        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
            sb.Append(Array.IndexOf(invalid, c) >= 0 || c == ' ' ? '_' : c);
        return sb.ToString();
    }

    /// <summary>
    /// Deletes sidecar files that share the MP4's base name in its folder; for "out.mp4" these are
    /// "out.ccf", "out.txt", "out.unwrap.txt", "out.hevc", "out.h264", "out.v2.txt",
    /// "out.clipcopy.txt" and "out.inspect.txt". The whole body is one try, so the first error
    /// skips the remaining deletes.
    /// </summary>
    private static void TryDeleteIntermediateArtifacts(string mp4Path, bool deleteMp4)
    {
        if (string.IsNullOrWhiteSpace(mp4Path))
            return;

        try
        {
            // The MP4 itself is removed only when deleteMp4 is set, which ExportWorker does for a
            // failed export.
            if (deleteMp4 && File.Exists(mp4Path))
                File.Delete(mp4Path);

            var intermediateCcf = Path.ChangeExtension(mp4Path, ".ccf");
            if (File.Exists(intermediateCcf))
                File.Delete(intermediateCcf);

            var intermediateTxt = Path.ChangeExtension(mp4Path, ".txt");
            if (File.Exists(intermediateTxt))
                File.Delete(intermediateTxt);

            var unwrapLog = Path.ChangeExtension(mp4Path, ".unwrap.txt");
            if (File.Exists(unwrapLog))
                File.Delete(unwrapLog);

            var h265Intermediate = Path.ChangeExtension(mp4Path, ".hevc");
            if (File.Exists(h265Intermediate))
                File.Delete(h265Intermediate);

            var h264Intermediate = Path.ChangeExtension(mp4Path, ".h264");
            if (File.Exists(h264Intermediate))
                File.Delete(h264Intermediate);

            var v2Sidecar = Path.ChangeExtension(mp4Path, ".v2.txt");
            if (File.Exists(v2Sidecar))
                File.Delete(v2Sidecar);

            var directory = Path.GetDirectoryName(mp4Path) ?? "";
            var baseName = Path.GetFileNameWithoutExtension(mp4Path);
            var reportPath = Path.Combine(directory, baseName + ".clipcopy.txt");
            if (File.Exists(reportPath))
                File.Delete(reportPath);

            var inspectPath = Path.Combine(directory, baseName + ".inspect.txt");
            if (File.Exists(inspectPath))
                File.Delete(inspectPath);

            var unwrapPath = Path.Combine(directory, baseName + ".unwrap.txt");
            if (File.Exists(unwrapPath))
                File.Delete(unwrapPath);
        }
        catch { }
    }

    /// <summary>
    /// TextWriter that turns console output into log lines. Characters are buffered until '\n',
    /// '\r' is dropped, and WriteLine(string) skips the buffer.
    /// </summary>
    internal sealed class LogCapture : TextWriter
    {
        /// <summary>
        /// Holds the view model only so it can call AppendLog.
        /// </summary>
        private readonly MainViewModel _vm;
        private string _buffer = "";

        public LogCapture(MainViewModel vm) => _vm = vm;

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// TextWriter's other Write overloads reach this method one character at a time, so writing
        /// "a\r\nb\n" logs the lines "a" and "b".
        /// </summary>
        public override void Write(char value)
        {
            if (value == '\n')
            {
                var line = _buffer;
                _buffer = "";
                _vm.AppendLog(line);
            }
            else if (value != '\r')
            {
                _buffer += value;
            }
        }

        /// <summary>
        /// Logs the string as one line at once, with null as an empty line. Text already in the
        /// buffer is not flushed first, so it joins the next line that ends with '\n'.
        /// </summary>
        public override void WriteLine(string value)
        {
            _vm.AppendLog(value ?? "");
        }
    }
}
