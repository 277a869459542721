/*
 * Drives the background task scheduler end to end. Tasks are written to the task store, a
 * scheduler runs until its first change notification, and the stored list is read back to check
 * statuses, follow-up tasks, retries and the per-task log. DueTask starts each task at the top of
 * the current hour, so it is already due.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MP4Manager.App.Models;
using MP4Manager.App.Services;
using MP4Manager.Tests.Tester;
using Xunit;

namespace MP4Manager.Tests.App
{
    [Collection("recorder")]
    public class SchedulerTests
    {
        private readonly Recorder _recorder;

        public SchedulerTests(Recorder recorder)
        {
            _recorder = recorder;
            // The value is discarded; only evaluating AppData.Dir before the storage calls
            // matters.
            _ = AppData.Dir;
            Environment.SetEnvironmentVariable("G2_RECORDER_DIR", recorder.Dir);
        }

        /// <summary>A due task as the schedule dialog builds it.</summary>
        private ExportTask DueTask(string password, ExportTaskRecurrence recurrence = ExportTaskRecurrence.Once) => new ExportTask
        {
            DeviceName = "NVR", Host = "127.0.0.1", User = "admin", CameraName = "Camera 1",
            EncryptedPassword = DeviceStorageService.EncryptPassword(password),
            FromTime = "2026-12-14T10:00:05", ToTime = "2026-12-14T10:00:09",
            OutputPath = Path.Combine(_recorder.NewWorkDir(), "scheduled.mp4"),
            // Whole seconds, as tasks.dat keeps milliseconds only.
            ScheduledStartUtc = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour),
            Recurrence = recurrence
        };

        /// <summary>Saves tasks.dat, lets a scheduler's first poll run one task, returns the stored list.</summary>
        private static List<ExportTask> RunScheduler(params ExportTask[] tasks)
        {
            Assert.True(TaskStorageService.Save(new List<ExportTask>(tasks)));
            using (var done = new ManualResetEventSlim())
            using (var scheduler = new TaskSchedulerService())
            {
                // Subscribed before Start so the first change cannot be missed. The wait allows
                // three minutes for the export, and leaving the using block disposes the scheduler
                // before the store is reloaded.
                scheduler.TaskListChanged += done.Set;
                scheduler.Start();
                Assert.True(done.Wait(TimeSpan.FromMinutes(3)));
            }
            return TaskStorageService.Load();
        }

        [Fact]
        public void Due_task_exports_to_mp4_logs_and_queues_its_next_day()
        {
            // An earlier cancelled task is passed over.
            ExportTask cancelled = DueTask("1234");
            cancelled.Status = ExportTaskStatus.Cancelled;
            // Due an hour earlier than the daily task, yet it must stay Cancelled.
            cancelled.ScheduledStartUtc = cancelled.ScheduledStartUtc.AddHours(-1);
            ExportTask task = DueTask("1234", ExportTaskRecurrence.Daily);
            List<ExportTask> tasks = RunScheduler(cancelled, task);

            Assert.InRange(Tools.CountFrames(task.OutputPath), 100, 125);
            Assert.Contains("Result: SUCCESS", File.ReadAllText(TaskStorageService.GetTaskLogPath(task)));
            // The cancelled and finished tasks keep their places, and the follow-up for the next
            // day is appended as a third, Scheduled entry.
            Assert.Equal(new[] { ExportTaskStatus.Cancelled, ExportTaskStatus.Completed, ExportTaskStatus.Scheduled }, tasks.Select(t => t.Status).ToArray());
            ExportTask next = tasks[2];
            // The follow-up shifts both span ends by one day and keeps their times of day.
            Assert.Equal(("2026-12-15T10:00:05", "2026-12-15T10:00:09"), (next.FromTime, next.ToTime));
            Assert.Equal(task.ScheduledStartUtc.AddDays(1), next.ScheduledStartUtc);
            // The output name gains the new day's date in yyyy-MM-dd form and an underscore before
            // the original file name, in the same folder.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(task.OutputPath), "2026-12-15_scheduled.mp4"), next.OutputPath);
        }

        [Fact]
        public void Failed_task_is_retried_in_five_minutes_until_its_retries_run_out()
        {
            ExportTask task = DueTask("wrong");
            ExportTask stored = RunScheduler(task)[0];

            Assert.Equal(ExportTaskStatus.Scheduled, stored.Status);
            Assert.Equal(1, stored.RetryCount);
            // The retry is set five minutes after the failure, so by the time of this check it
            // lies four to five minutes ahead.
            Assert.InRange(stored.ScheduledStartUtc - DateTime.UtcNow, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));

            // With the retries used up and the start a minute past, the next poll makes the last
            // attempt.
            stored.RetryCount = stored.MaxRetries;
            stored.ScheduledStartUtc = DateTime.UtcNow.AddMinutes(-1);
            stored = RunScheduler(stored)[0];

            Assert.Equal(ExportTaskStatus.Failed, stored.Status);
            // The log is looked up through the original task object, so the stored copy must map
            // to the same log file.
            Assert.Contains("Result: FAILED permanently", File.ReadAllText(TaskStorageService.GetTaskLogPath(task)));
        }
    }
}
