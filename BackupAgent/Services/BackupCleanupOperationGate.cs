namespace BackupAgent.Services;

/// <summary>
/// One backup or cleanup at a time across the process.
/// </summary>
public static class BackupCleanupOperationGate
{
    public static SemaphoreSlim Shared { get; } = new(1, 1);
}
