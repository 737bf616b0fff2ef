namespace BackupAgent.Services;

/// <summary>
/// Copy of one destination outcome. Fingerprints, local file paths, and S3
/// object keys are retained so later runs can make decisions after the
/// current backup's temporary files are gone.
/// </summary>
public sealed class BackupDestinationHistoryRecord
{
    public string DestinationName { get; set; } = string.Empty;

    public bool Success { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    public int RetryCount { get; set; }

    public string? ErrorMessage { get; set; }

    public long? TelegramMessageId { get; set; }

    public string? TelegramFileId { get; set; }

    public string? LocalFilePath { get; set; }

    public string? S3ObjectKey { get; set; }

    public string? S3DestinationFingerprint { get; set; }

    public string? LocalDestinationFingerprint { get; set; }

    /// <summary>
    /// True when the run reused an earlier result because the source had not changed, rather than
    /// writing again.
    /// </summary>
    public bool SkippedUnchanged { get; set; }

    /// <summary>
    /// Per-file counts for this destination: files written versus files skipped as already stored.
    /// </summary>
    public int FilesUploaded { get; set; }

    public int FilesSkipped { get; set; }
}
