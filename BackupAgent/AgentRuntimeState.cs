/*
 * Holds the agent's live status and the outcome of its latest backup, saving a full snapshot
 * through AgentStateStore after every change. Every mutator and GetSnapshot take the same lock, so
 * readers get consistent copies and saves happen one at a time in call order. On construction it
 * restores only the backup-related fields from the last saved snapshot, so each process starts
 * with Status "Starting" and its own StartedAt. BackupStarted clears the previous error, and
 * BackupCompleted overwrites every last-backup field from the job result.
 */
using BackupAgent.Core.Models;

namespace BackupAgent;

public class AgentRuntimeState
{
    /// <summary>
    /// Guards every mutable property; SaveInternal also runs under it, so persisted snapshots never
    /// interleave.
    /// </summary>
    private readonly object _lock = new();

    private readonly AgentStateStore _stateStore;

    public string Status { get; private set; } = "Starting";

    /// <summary>
    /// Local time, set once per instance and never taken from saved state.
    /// </summary>
    public DateTime StartedAt { get; } = DateTime.Now;

    public DateTime? LastBackupStartedAt { get; private set; }

    public DateTime? LastBackupCompletedAt { get; private set; }

    public BackupJobStatus? LastBackupStatus { get; private set; }

    public string? LastBackupFileName { get; private set; }

    public long LastBackupFileSize { get; private set; }

    public int LastBackupRetryCount { get; private set; }

    public long? LastTelegramMessageId { get; private set; }

    public string? LastBackupError { get; private set; }

    public DateTime? NextBackupAt { get; private set; }

    public AgentRuntimeState(AgentStateStore stateStore)
    {
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));

        // Runs before the instance is handed to anyone else, so it takes no lock; if the store
        // returns null, all fields keep their defaults.
        LoadPreviousState();
    }

    public void SetStatus(string status)
    {
        lock (_lock)
        {
            Status = status;

            SaveInternal();
        }
    }

    public void SetNextBackup(DateTime? nextBackupAt)
    {
        lock (_lock)
        {
            NextBackupAt = nextBackupAt;

            SaveInternal();
        }
    }

    public string? LastBackupJobName { get; private set; }

    public void BackupStarted(string? jobName = null)
    {
        lock (_lock)
        {
            Status = "BackupRunning";

            LastBackupJobName = jobName;
            LastBackupStartedAt = DateTime.Now;
            // Clears the old error so it is not shown during the new run; the other last-backup
            // fields keep their previous values until BackupCompleted.
            LastBackupError = null;

            SaveInternal();
        }
    }

    public void BackupCompleted(BackupJob result)
    {
        lock (_lock)
        {
            // Any result other than Success sets "BackupFailed", and that stays until a later
            // SetStatus or BackupStarted replaces it.
            Status = result.Status == BackupJobStatus.Success ? "Running" : "BackupFailed";

            LastBackupCompletedAt = result.CompletedAt;
            LastBackupStatus = result.Status;
            LastBackupFileName = result.FileName;
            LastBackupFileSize = result.FileSize;
            LastBackupRetryCount = result.RetryCount;
            LastTelegramMessageId = result.TelegramMessageId;
            LastBackupError = result.ErrorMessage;
            // Taken from the result, so it replaces whatever name was passed to BackupStarted.
            LastBackupJobName = result.JobName;

            SaveInternal();
        }
    }

    public AgentRuntimeStateSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            // Returns a new object, so the caller can read it outside the lock without seeing
            // later changes.
            return new AgentRuntimeStateSnapshot
            {
                Status = Status,
                StartedAt = StartedAt,
                LastBackupStartedAt = LastBackupStartedAt,
                LastBackupCompletedAt = LastBackupCompletedAt,
                LastBackupStatus = LastBackupStatus,
                LastBackupFileName = LastBackupFileName,
                LastBackupFileSize = LastBackupFileSize,
                LastBackupRetryCount = LastBackupRetryCount,
                LastTelegramMessageId = LastTelegramMessageId,
                LastBackupError = LastBackupError,
                NextBackupAt = NextBackupAt,
                LastBackupJobName = LastBackupJobName
            };
        }
    }

    private void LoadPreviousState()
    {
        AgentRuntimeStateSnapshot? state = _stateStore.Load();

        if (state == null)
        {
            return;
        }

        // Status and StartedAt are not copied, so the values from the previous process are
        // dropped.
        LastBackupStartedAt = state.LastBackupStartedAt;
        LastBackupCompletedAt = state.LastBackupCompletedAt;
        LastBackupStatus = state.LastBackupStatus;
        LastBackupFileName = state.LastBackupFileName;
        LastBackupFileSize = state.LastBackupFileSize;
        LastBackupRetryCount = state.LastBackupRetryCount;
        LastTelegramMessageId = state.LastTelegramMessageId;
        LastBackupError = state.LastBackupError;
        NextBackupAt = state.NextBackupAt;
        LastBackupJobName = state.LastBackupJobName;
    }

    /// <summary>
    /// Called only while _lock is held. If Save throws, the exception leaves the calling mutator
    /// after its in-memory fields have already changed.
    /// </summary>
    private void SaveInternal()
    {
        _stateStore.Save(new AgentRuntimeStateSnapshot
        {
            Status = Status,
            StartedAt = StartedAt,
            LastBackupStartedAt = LastBackupStartedAt,
            LastBackupCompletedAt = LastBackupCompletedAt,
            LastBackupStatus = LastBackupStatus,
            LastBackupFileName = LastBackupFileName,
            LastBackupFileSize = LastBackupFileSize,
            LastBackupRetryCount = LastBackupRetryCount,
            LastTelegramMessageId = LastTelegramMessageId,
            LastBackupError = LastBackupError,
            NextBackupAt = NextBackupAt,
            LastBackupJobName = LastBackupJobName
        });
    }
}

/// <summary>
/// Plain data carrier used both for what AgentStateStore saves and loads and for the copy
/// GetSnapshot returns.
/// </summary>
public class AgentRuntimeStateSnapshot
{
    public string Status { get; set; } = string.Empty;

    public DateTime StartedAt { get; set; }

    public DateTime? LastBackupStartedAt { get; set; }

    public DateTime? LastBackupCompletedAt { get; set; }

    public BackupJobStatus? LastBackupStatus { get; set; }

    public string? LastBackupFileName { get; set; }

    public long LastBackupFileSize { get; set; }

    public int LastBackupRetryCount { get; set; }

    public long? LastTelegramMessageId { get; set; }

    public string? LastBackupError { get; set; }

    public DateTime? NextBackupAt { get; set; }

    public string? LastBackupJobName { get; set; }
}
