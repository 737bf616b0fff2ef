namespace BackupAgent.Services.Restore;

/// <summary>
/// One restore run with its status and the shared <see cref="RestoreProgress"/> model.
/// </summary>
public sealed class RestoreOperation
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string RunId { get; init; } = string.Empty;
    public string TargetDirectory { get; init; } = string.Empty;
    /// <summary>
    /// Local time, not UTC, is recorded for the start of the run.
    /// </summary>
    public DateTime StartedAt { get; } = DateTime.Now;
    public DateTime? CompletedAt { get; set; }
    /// <summary>
    /// Starts as "Running"; CompletedAt and Error stay null until the run ends.
    /// </summary>
    public string Status { get; set; } = "Running";
    public string? Error { get; set; }
    public RestoreProgress Progress { get; } = new();
}
