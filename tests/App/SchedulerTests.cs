using System;
using System.Collections.Generic;
using System.IO;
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
            _ = AppData.Dir;
            Environment.SetEnvironmentVariable("G2_RECORDER_DIR", recorder.Dir);
        }

        /// <summary>A due task as the schedule dialog builds it.</summary>
        private ExportTask DueTask(string password, ExportTaskRecurrence recurrence = ExportTaskRecurrence.Once) => new ExportTask
        {
            DeviceName = "NVR", Host = "127.0.0.1", User = "admin",
            EncryptedPassword = DeviceStorageService.EncryptPassword(password),
            CameraIndex = 0, CameraName = "Camera 1",
            FromTime = "2026-12-14T10:00:05", ToTime = "2026-12-14T10:00:09",
            OutputPath = Path.Combine(_recorder.NewWorkDir(), "scheduled.mp4"),
            ScheduledStartUtc = DateTime.UtcNow.AddMinutes(-1),
            Recurrence = recurrence
        };

        /// <summary>Saves the task alone to tasks.dat, lets a scheduler's first poll run it, and returns the stored list.</summary>
        private static List<ExportTask> RunScheduler(ExportTask task)
        {
            Assert.True(TaskStorageService.Save(new List<ExportTask> { task }));
            using (var done = new ManualResetEventSlim())
            using (var scheduler = new TaskSchedulerService())
            {
                scheduler.TaskListChanged += done.Set;
                scheduler.Start();
                Assert.True(done.Wait(TimeSpan.FromMinutes(3)), "the scheduler did not run the due task");
            }
            return TaskStorageService.Load();
        }

        [Fact]
        public void Due_task_exports_to_mp4_logs_and_queues_its_next_day()
        {
            ExportTask task = DueTask("1234", ExportTaskRecurrence.Daily);
            List<ExportTask> tasks = RunScheduler(task);

            Assert.InRange(Tools.CountFrames(task.OutputPath), 100, 125);
            string log = File.ReadAllText(TaskStorageService.GetTaskLogPath(task));
            Assert.Contains("Result: SUCCESS", log);
            Assert.Equal(2, tasks.Count);
            Assert.Equal(ExportTaskStatus.Completed, tasks[0].Status);

            ExportTask next = tasks[1];
            Assert.Equal(ExportTaskStatus.Scheduled, next.Status);
            Assert.Equal("2026-12-15T10:00:05", next.FromTime);
            Assert.Equal("2026-12-15T10:00:09", next.ToTime);
            Assert.Equal(task.ScheduledStartUtc.AddDays(1), next.ScheduledStartUtc);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(task.OutputPath), "2026-12-15_scheduled.mp4"), next.OutputPath);
            Assert.Equal("1234", DeviceStorageService.DecryptPassword(next.EncryptedPassword));
        }

        [Fact]
        public void Failed_task_is_retried_in_five_minutes_until_its_retries_run_out()
        {
            ExportTask task = DueTask("wrong");
            ExportTask stored = RunScheduler(task)[0];

            Assert.Equal(ExportTaskStatus.Scheduled, stored.Status);
            Assert.Equal(1, stored.RetryCount);
            Assert.InRange(stored.ScheduledStartUtc - DateTime.UtcNow, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
            Assert.False(File.Exists(task.OutputPath));

            stored.RetryCount = stored.MaxRetries;
            stored.ScheduledStartUtc = DateTime.UtcNow.AddMinutes(-1);
            stored = RunScheduler(stored)[0];

            Assert.Equal(ExportTaskStatus.Failed, stored.Status);
            Assert.Contains("Result: FAILED permanently", File.ReadAllText(TaskStorageService.GetTaskLogPath(task)));
        }
    }
}
