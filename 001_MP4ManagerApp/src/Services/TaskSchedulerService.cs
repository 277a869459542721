/*
 * Polls the stored task list on a timer and runs due export tasks one at a time. Each tick picks
 * the earliest Scheduled task whose start time has passed. RunTask then drives that task through
 * the export, optional ffmpeg overlays, logging, and either a retry or completion with recurrence.
 * Task state is not kept in memory: TaskStorageService is reloaded and rewritten on each status
 * change. The _isRunning flag and CurrentTask are shared between ticks under _lockObj, so a tick
 * that arrives while a task runs does nothing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MP4Manager.App.Models;
using MP4Manager.App.ViewModels;

namespace MP4Manager.App.Services
{
    internal sealed class TaskSchedulerService : IDisposable
    {
        /// <summary>
        /// Null until Start and again after Stop; while it is set, a further Start call does
        /// nothing.
        /// </summary>
        private Timer? _pollTimer;
        private readonly object _lockObj = new();
        /// <summary>
        /// True from the moment a tick claims a task until RunTask's finally block, whatever the
        /// outcome.
        /// </summary>
        private volatile bool _isRunning;

        public event Action<ExportTask>? TaskStarted;
        public event Action<ExportTask>? TaskCompleted;
        /// <summary>
        /// Raised both when a retry is scheduled and when the task fails for good, so a listener
        /// must check Status to tell them apart.
        /// </summary>
        public event Action<ExportTask>? TaskFailed;
        /// <summary>
        /// Raised once at the end of every run, after success, failure or exception alike.
        /// </summary>
        public event Action? TaskListChanged;

        public ExportTask? CurrentTask { get; private set; }

        public void Start()
        {
            if (_pollTimer != null) return;
            // The first tick comes at once (due time 0), then every 30 seconds. A tick that finds
            // nothing due simply waits for the next one.
            _pollTimer = new Timer(PollCallback, null, 0, 30000);
        }

        public void Stop()
        {
            // Stops future ticks; a run already under way is left to finish.
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void PollCallback(object? state)
        {
            ExportTask? next = null;

            lock (_lockObj)
            {
                // Checked inside the lock so that two overlapping ticks cannot both claim a task;
                // the later one sees true and leaves.
                if (_isRunning) return;

                var tasks = TaskStorageService.Load();
                // Among all overdue Scheduled tasks, the oldest ScheduledStartUtc runs first. For
                // example, of two tasks due at 07:55 and 08:00, the 07:55 one runs and the other
                // waits for a tick after this run ends.
                next = tasks
                    .Where(t => t.Status == ExportTaskStatus.Scheduled && t.ScheduledStartUtc <= DateTime.UtcNow)
                    .OrderBy(t => t.ScheduledStartUtc)
                    .FirstOrDefault();

                if (next == null) return;

                _isRunning = true;
                CurrentTask = next;
            }

            // Runs outside the lock on this timer thread, so the long export never holds _lockObj.
            // Ticks that arrive meanwhile only see _isRunning and return.
            RunTask(next);
        }

        private void RunTask(ExportTask task)
        {
            string logPath = TaskStorageService.GetTaskLogPath(task);
            try
            {
                // Running is saved before the export starts, so the stored list shows it before
                // TaskStarted fires.
                task.Status = ExportTaskStatus.Running;
                task.StartedUtc = DateTime.UtcNow;
                SaveTaskUpdate(task);
                TaskStarted?.Invoke(task);

                // The password is decrypted only here, at run time; the task itself carries only
                // the encrypted form.
                string password = DeviceStorageService.DecryptPassword(task.EncryptedPassword);

                File.AppendAllText(logPath,
                    $"Task started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                    $"Device: {task.DeviceName} ({task.Host}:{task.Port}){Environment.NewLine}" +
                    $"Camera: {task.CameraName} (index {task.CameraIndex}){Environment.NewLine}" +
                    $"Range: {task.FromTime} to {task.ToTime}{Environment.NewLine}" +
                    $"Output: {task.OutputPath}{Environment.NewLine}{Environment.NewLine}");

                // A bare file name has no folder part and skips the folder creation.
                string? outDir = Path.GetDirectoryName(task.OutputPath);
                if (!string.IsNullOrEmpty(outDir))
                    Directory.CreateDirectory(outDir);

                string? report = null;
                bool success = false;

                // The export runs on a dedicated background thread in the single-threaded
                // apartment. Join blocks this timer thread until that thread returns, so report
                // and success are read only after it has written them.
                var thread = new Thread(() =>
                {
                    GdkExportBridge.RunExport(
                        task.Host, task.Port, task.User, password,
                        task.CameraIndex, task.FromTime, task.ToTime, task.OutputPath,
                        out report, out success);
                });
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                thread.Join();

                if (!string.IsNullOrWhiteSpace(report))
                    File.AppendAllText(logPath, report + Environment.NewLine);

                // Success needs both the export's flag and an output file on disk; if either is
                // missing, the attempt counts as failed.
                if (success && File.Exists(task.OutputPath))
                {
                    // Overlay settings are read fresh on every run. When none are stored, the
                    // defaults have both overlays off, and this step is skipped.
                    var overlay = PinCodeService.LoadSettings().Overlay ?? new OverlaySettings();
                    if (overlay.WatermarkEnabled || overlay.TimecodeEnabled)
                    {
                        DateTime? clipFrom = null;
                        // FromTime is read as local time in the fixed form yyyy-MM-ddTHH:mm:ss.
                        // Any other form leaves clipFrom null.
                        if (DateTime.TryParseExact(
                            task.FromTime, "yyyy-MM-ddTHH:mm:ss",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal,
                            out var parsedFrom))
                        {
                            clipFrom = parsedFrom;
                        }

                        string? ffmpegPath = FfmpegOverlayService.ResolveFfmpegExecutable();
                        string nvrName = string.IsNullOrWhiteSpace(task.DeviceName) ? task.Host : task.DeviceName;
                        string cameraName = !string.IsNullOrWhiteSpace(task.CameraName)
                            ? task.CameraName
                            : $"Camera {task.CameraIndex + 1}";

                        // Each overlay's own position wins, otherwise the shared Position; for
                        // example, a null TimecodePosition with Position BottomRight gives
                        // BottomRight. The ffmpeg result is only logged, and the task is marked
                        // Completed whatever it returns.
                        FfmpegOverlayService.TryApplyOverlays(
                            ffmpegPath,
                            task.OutputPath,
                            overlay,
                            overlay.WatermarkEnabled,
                            overlay.TimecodeEnabled,
                            overlay.WatermarkImagePosition ?? overlay.Position,
                            overlay.TimecodePosition ?? overlay.Position,
                            nvrName,
                            cameraName,
                            clipFrom,
                            logLine => File.AppendAllText(logPath, logLine + Environment.NewLine),
                            out var ffArgs,
                            out var ffExit,
                            out var ffErr);

                        File.AppendAllText(logPath, "[overlay] ffmpeg args: " + ffArgs + Environment.NewLine);
                        File.AppendAllText(logPath, "[overlay] ffmpeg exit code: " + (ffExit?.ToString(CultureInfo.InvariantCulture) ?? "(n/a)") + Environment.NewLine);
                        File.AppendAllText(logPath, "[overlay] ffmpeg stderr: " + ffErr + Environment.NewLine);
                    }

                    task.Status = ExportTaskStatus.Completed;
                    task.CompletedUtc = DateTime.UtcNow;
                    // The size is read after the overlay step, so it is the file as it stands
                    // then; for example, 5,242,880 bytes gives "5.0 MB".
                    var outputInfo = new FileInfo(task.OutputPath);
                    task.ResultMessage = string.Format(CultureInfo.InvariantCulture,
                        "Completed. {0:F1} MB", outputInfo.Length / (1024.0 * 1024.0));
                    File.AppendAllText(logPath, "Result: SUCCESS" + Environment.NewLine);
                    SaveTaskUpdate(task);

                    // The next occurrence is queued after this task's Completed state is saved and
                    // before TaskCompleted fires.
                    HandleRecurrence(task);
                    TaskCompleted?.Invoke(task);
                }
                else
                {
                    task.RetryCount++;
                    if (task.RetryCount <= task.MaxRetries)
                    {
                        task.Status = ExportTaskStatus.Scheduled;
                        // The retry goes back into the normal queue five minutes out, and a later
                        // tick picks it up like any other scheduled task.
                        task.ScheduledStartUtc = DateTime.UtcNow.AddMinutes(5);
                        task.ResultMessage = $"Retry {task.RetryCount}/{task.MaxRetries} scheduled";
                        File.AppendAllText(logPath, $"Result: FAILED, scheduling retry{Environment.NewLine}");
                    }
                    else
                    {
                        task.Status = ExportTaskStatus.Failed;
                        task.CompletedUtc = DateTime.UtcNow;
                        task.ResultMessage = $"Failed after {task.MaxRetries} retries";
                        File.AppendAllText(logPath, $"Result: FAILED permanently{Environment.NewLine}");
                    }
                    SaveTaskUpdate(task);
                    TaskFailed?.Invoke(task);
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the run fails the task at once, without using the retry
                // count.
                task.Status = ExportTaskStatus.Failed;
                task.CompletedUtc = DateTime.UtcNow;
                task.ResultMessage = "Exception: " + ex.Message;
                // Writing to the log may itself fail. That error is dropped so that the task state
                // below is still saved.
                try
                {
                    File.AppendAllText(logPath, $"EXCEPTION: {ex.Message}{Environment.NewLine}");
                }
                catch
                {
                    /* ignore */
                }

                SaveTaskUpdate(task);
                TaskFailed?.Invoke(task);
            }
            finally
            {
                // Clears the claim under the same lock the poll uses, whatever happened, so the
                // next tick can pick a new task.
                lock (_lockObj)
                {
                    _isRunning = false;
                    CurrentTask = null;
                }
                TaskListChanged?.Invoke();
            }
        }

        /// <summary>
        /// Queues a copy of the finished task shifted by one day for Daily and seven days for any
        /// other recurrence but Once. If either time fails to parse, nothing is queued.
        /// </summary>
        private void HandleRecurrence(ExportTask completedTask)
        {
            if (completedTask.Recurrence == ExportTaskRecurrence.Once) return;

            // Both times are parsed without a time zone and shifted as plain clock values. For
            // Daily, From 08:00 and To 09:00 become 08:00 and 09:00 one day later.
            if (!DateTime.TryParseExact(completedTask.FromTime, "yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var from))
                return;

            if (!DateTime.TryParseExact(completedTask.ToTime, "yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
                return;

            TimeSpan offset = completedTask.Recurrence == ExportTaskRecurrence.Daily
                ? TimeSpan.FromDays(1)
                : TimeSpan.FromDays(7);

            DateTime nextFrom = from + offset;
            DateTime nextTo = to + offset;

            // The copy gets a new Id and starts with RetryCount 0. OutputFormat and JpegQuality
            // are not copied, so it reads their defaults, Mp4 and High.
            var newTask = new ExportTask
            {
                DeviceId = completedTask.DeviceId,
                DeviceName = completedTask.DeviceName,
                Host = completedTask.Host,
                Port = completedTask.Port,
                User = completedTask.User,
                EncryptedPassword = completedTask.EncryptedPassword,
                CameraIndex = completedTask.CameraIndex,
                CameraName = completedTask.CameraName,
                FromTime = nextFrom.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ToTime = nextTo.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                OutputPath = BuildRecurrenceOutputPath(completedTask.OutputPath, nextFrom),
                ScheduledStartUtc = completedTask.ScheduledStartUtc + offset,
                Recurrence = completedTask.Recurrence,
                MaxRetries = completedTask.MaxRetries
            };

            // The list is reloaded so that the new entry joins what was saved just before,
            // including this task's Completed update.
            var tasks = TaskStorageService.Load();
            tasks.Add(newTask);
            TaskStorageService.Save(tasks);
        }

        /// <summary>
        /// Puts nextFrom's date in front of the file name and keeps the folder and extension:
        /// clip.mp4 becomes D_clip.mp4, with D in yyyy-MM-dd form. The name comes from the
        /// completed task's path, so an earlier date prefix stays and each occurrence adds another
        /// in front.
        /// </summary>
        private static string BuildRecurrenceOutputPath(string originalPath, DateTime nextFrom)
        {
            string dir = Path.GetDirectoryName(originalPath) ?? "";
            string ext = Path.GetExtension(originalPath);
            string name = Path.GetFileNameWithoutExtension(originalPath);
            string dateStr = nextFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return Path.Combine(dir, dateStr + "_" + name + ext);
        }

        /// <summary>
        /// Replaces the stored entry with the same Id, or appends the task when none matches. The
        /// whole list is reloaded and saved each time, so the other entries keep whatever is stored
        /// at that moment.
        /// </summary>
        private static void SaveTaskUpdate(ExportTask task)
        {
            var tasks = TaskStorageService.Load();
            var idx = tasks.FindIndex(t => t.Id == task.Id);
            if (idx >= 0) tasks[idx] = task;
            else tasks.Add(task);
            TaskStorageService.Save(tasks);
        }
    }
}
