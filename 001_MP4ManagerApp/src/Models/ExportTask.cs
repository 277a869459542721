/*
 * Describes one export of a camera's recording over the FromTime to ToTime range into OutputPath.
 * It carries its own copy of the device's host, port, user and encrypted password, plus its
 * scheduling, retry and result state. The scheduler reads and rewrites these fields as the task
 * runs. DisplayName and StatusText turn that state into text for display.
 */
using System;
using System.Runtime.Serialization;

namespace MP4Manager.App.Models
{
    [DataContract]
    public sealed class ExportTask
    {
        /// <summary>
        /// These backing fields let a missing or blank stored value read back as a default ("Mp4",
        /// "High") instead of an empty string.
        /// </summary>
        private string? _outputFormat;
        private string? _jpegQuality;

        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [DataMember]
        public string? DeviceId { get; set; }

        [DataMember]
        public string DeviceName { get; set; } = "";

        [DataMember]
        public string Host { get; set; } = "";

        [DataMember]
        public string Port { get; set; } = "8016";

        [DataMember]
        public string User { get; set; } = "";

        [DataMember]
        public string EncryptedPassword { get; set; } = "";

        /// <summary>
        /// Zero-based: index 0 is shown as "Camera 1" whenever CameraName is blank.
        /// </summary>
        [DataMember]
        public int CameraIndex { get; set; }

        [DataMember]
        public string CameraName { get; set; } = "";

        /// <summary>
        /// Kept as text. The scheduler parses FromTime and ToTime only in the form
        /// yyyy-MM-ddTHH:mm:ss; any other form gets no clip start for overlays and no recurrence.
        /// </summary>
        [DataMember]
        public string FromTime { get; set; } = "";

        [DataMember]
        public string ToTime { get; set; } = "";

        [DataMember]
        public string OutputPath { get; set; } = "";

        [DataMember]
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

        [DataMember]
        public DateTime ScheduledStartUtc { get; set; }

        [DataMember]
        public ExportTaskStatus Status { get; set; }

        [DataMember]
        public DateTime? StartedUtc { get; set; }

        [DataMember]
        public DateTime? CompletedUtc { get; set; }

        [DataMember]
        public string? ResultMessage { get; set; }

        [DataMember]
        public int RetryCount { get; set; }

        /// <summary>
        /// The default of 2 allows at most three attempts before the task stays Failed: the
        /// failures that bring RetryCount to 1 and 2 reschedule, and the one that brings it to 3
        /// does not.
        /// </summary>
        [DataMember]
        public int MaxRetries { get; set; } = 2;

        [DataMember]
        public ExportTaskRecurrence Recurrence { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public string OutputFormat
        {
            get => string.IsNullOrWhiteSpace(_outputFormat) ? "Mp4" : _outputFormat!;
            set => _outputFormat = value;
        }

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public string JpegQuality
        {
            get => string.IsNullOrWhiteSpace(_jpegQuality) ? "High" : _jpegQuality!;
            set => _jpegQuality = value;
        }

        /// <summary>
        /// Example: with DeviceName blank, Host H, CameraName blank, CameraIndex 2 and FromTime F,
        /// this gives "H / Camera 3 / F".
        /// </summary>
        public string DisplayName =>
            (string.IsNullOrWhiteSpace(DeviceName) ? Host : DeviceName) +
            " / " + (string.IsNullOrWhiteSpace(CameraName) ? $"Camera {CameraIndex + 1}" : CameraName) +
            " / " + FromTime;

        /// <summary>
        /// Scheduled converts the stored UTC start to local time. Failed adds "(retry n/m)" only
        /// once RetryCount is above 0.
        /// </summary>
        public string StatusText => Status switch
        {
            ExportTaskStatus.Scheduled => "Scheduled for " + ScheduledStartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            ExportTaskStatus.Running => "Running...",
            ExportTaskStatus.Completed => "Completed",
            ExportTaskStatus.Failed => "Failed" + (RetryCount > 0 ? $" (retry {RetryCount}/{MaxRetries})" : ""),
            ExportTaskStatus.Cancelled => "Cancelled",
            _ => Status.ToString()
        };
    }
}
