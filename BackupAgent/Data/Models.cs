/*
 * Plain data shapes for backup runs, their stored artifacts and per-job scheduling state. They
 * carry no behavior beyond one status check, so the code that reads and writes them decides what
 * each field means.
 */
namespace BackupAgent.Data;

using System.Text.Json;

public sealed class RunSummary
{
    public string Id { get; set; } = string.Empty;
    public string JobId { get; set; } = string.Empty;
    public string JobName { get; set; } = string.Empty;
    public string Trigger { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public string? FileName { get; set; }
    public long FileSize { get; set; }
    /// <summary>
    /// Defaults to "File" rather than null, so a new summary reports that kind until something
    /// assigns another value, which may be null.
    /// </summary>
    public string? ArchiveKind { get; set; } = "File";
    public string? SourcePath { get; set; }
    public string? Error { get; set; }
    public bool Encrypted { get; set; }
    public bool Pruned { get; set; }
    public bool Legacy { get; set; }
    public int LocalArtifactCount { get; set; }
    public int S3ArtifactCount { get; set; }
    public int TelegramPartCount { get; set; }
    public string? ArchiveSha256 { get; set; }
    public int FtpArtifactCount { get; set; }
}

/// <summary>
/// As a record, two artifacts with equal field values compare equal, including the database Id.
/// </summary>
public sealed record RunArtifact(
    long Id,
    string Kind,
    string DestinationFingerprint,
    string Location,
    string RelativePath,
    string SourceFingerprint,
    long SizeBytes,
    bool Encrypted);

public sealed record RunInfo(
    string Id,
    string JobId,
    DateTime StartedUtc,
    DateTime? CompletedUtc,
    string Status,
    bool Pruned)
{
    /// <summary>
    /// Matching is exact and case-sensitive: "Success" and "PartialSuccess" count, while "success",
    /// an empty status or any other text does not.
    /// </summary>
    public bool IsSuccessful => Status is "Success" or "PartialSuccess";
}

public sealed record ArtifactRecord(
    long Id,
    string Kind,
    string DestinationFingerprint,
    string Location,
    long SizeBytes,
    DateTime CreatedUtc);

public sealed class JobState
{
    public string JobId { get; set; } = string.Empty;
    public string? ScheduleSignature { get; set; }
    public DateTime? NextDueUtc { get; set; }
    public DateTime? RetryAtUtc { get; set; }
    public int RetryCount { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public string? LastStatus { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public DateTime? LastAlertUtc { get; set; }
    /// <summary>
    /// Takes the UTC clock time when the object is constructed; any loader that sets this property
    /// replaces it.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
