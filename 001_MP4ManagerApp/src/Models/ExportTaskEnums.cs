/*
 * Declares the lifecycle states and repeat intervals of an export task, marked so the
 * data-contract serializer writes each value by its member name.
 */
namespace MP4Manager.App.Models;

using System.Runtime.Serialization;

[DataContract]
public enum ExportTaskStatus
{
    [EnumMember] Scheduled,
    [EnumMember] Running,
    [EnumMember] Completed,
    [EnumMember] Failed,
    [EnumMember] Cancelled
}

[DataContract]
public enum ExportTaskRecurrence
{
    [EnumMember] Once,
    [EnumMember] Daily,
    [EnumMember] Weekly
}
