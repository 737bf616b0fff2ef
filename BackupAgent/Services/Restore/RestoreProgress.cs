namespace BackupAgent.Services.Restore;

/// <summary>
/// Progress of one restore, shared between the restore task and whoever polls it. FilesRestored is
/// a field so it can be counted with Interlocked.
/// </summary>
public sealed class RestoreProgress
{
    public int FilesRestored;

    public string Message { get; set; } = string.Empty;
}
