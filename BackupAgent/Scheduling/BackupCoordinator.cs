/*
 * Runs backup jobs one at a time and records each outcome. TryQueue starts a run in the background
 * without waiting, and RunAsync waits for its result. Both first check the license and claim the
 * job id in _queued, so a second request for the same job is refused until the first finishes.
 * RunQueuedAsync waits on the single-slot semaphore, calls ExecuteJobAsync, then releases the slot
 * and the claim. ExecuteJobAsync reloads configuration, runs BackupService, turns a thrown error
 * into a Failed result, and then updates runtime state, persisted retry state and retention before
 * raising JobCompleted.
 */
using System.Collections.Concurrent;
using BackupAgent.Core.Models;
using BackupAgent.Data;
using BackupAgent.Services;
using Microsoft.Extensions.Hosting;

namespace BackupAgent.Scheduling;

/// <summary>
/// Snapshot of the active run, exposed through Running; StartedAt is local time.
/// </summary>
public sealed record RunningJobInfo(string JobId, string JobName, string Trigger, DateTime StartedAt);

/// <summary>
/// Single executor of backup runs. Serializes runs (one at a time), tracks which jobs are
/// queued or running (to prevent concurrent runs of the same job), handles failure retries
/// and invokes retention after successful runs. Used by both the scheduler and manual triggers.
/// </summary>
public sealed class BackupCoordinator
{
    /// <summary>
    /// Multiplied by the retry number in UpdateJobState, so retries 1, 2 and 3 fall 15, 30 and 45
    /// minutes after the failure.
    /// </summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(15);
    public const int MaxAutomaticRetries = 3;

    /// <summary>Serializes job-state updates with the Web UI so they don't overwrite each other.</summary>
    public static readonly object JobStateLock = new();

    /// <summary>
    /// One permit, so runs of different jobs also wait for each other, not only repeats of the same
    /// job.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);
    /// <summary>
    /// Maps job id to trigger, ignoring case. An entry is added before waiting for _runLock and
    /// removed only after the run, so it covers both waiting and running.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _queued = new(StringComparer.OrdinalIgnoreCase);
    private readonly RuntimeSettingsProvider _settingsProvider;
    private readonly FileLogger _logger;
    private readonly AgentRuntimeState _runtimeState;
    private readonly BackupDatabase _database;
    private readonly BackupCleanupService _cleanupService;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly LicenseService _license;
    /// <summary>
    /// Volatile so Running on other threads sees the latest value; it is set in ExecuteJobAsync
    /// once the job is found and cleared before the semaphore is released.
    /// </summary>
    private volatile RunningJobInfo? _running;

    public BackupCoordinator(RuntimeSettingsProvider settingsProvider, FileLogger logger,
        AgentRuntimeState runtimeState, BackupDatabase database, BackupCleanupService cleanupService,
        IHostApplicationLifetime lifetime, LicenseService license)
    {
        _license = license;
        _settingsProvider = settingsProvider;
        _logger = logger;
        _runtimeState = runtimeState;
        _database = database;
        _cleanupService = cleanupService;
        _lifetime = lifetime;
    }

    /// <summary>
    /// Raised after every completed backup run (scheduler, manual, queue or agent command) so that
    /// other layers (e.g. Web panel reporting) can observe the outcome without coupling to this class.
    /// </summary>
    public event Action<BackupJob>? JobCompleted;

    public RunningJobInfo? Running => _running;
    public bool IsQueued(string jobId) => _queued.ContainsKey(jobId);
    /// <summary>
    /// Copies the keys so callers get a snapshot rather than the live dictionary.
    /// </summary>
    public IReadOnlyCollection<string> QueuedJobIds => _queued.Keys.ToList();

    /// <summary>Queues a job for execution as soon as the runner is free. Fire-and-forget.</summary>
    public bool TryQueue(string jobId, string trigger, Action<BackupJob>? onCompleted = null)
    {
        // Checked before claiming the job. A false return means either a blocked license (logged)
        // or an existing claim (not logged).
        var license = _license.GetStatus();
        if (!license.AllowsBackup)
        {
            _logger.Warning($"Backup of job '{jobId}' was not started: {license.State} license.");
            return false;
        }
        // The atomic TryAdd is the duplicate guard: if the job is already waiting or running,
        // nothing new starts.
        if (!_queued.TryAdd(jobId, trigger))
            return false;

        // Not awaited. Shutdown cancellation is ignored silently and other errors are only logged,
        // so onCompleted runs only when a result is produced.
        _ = Task.Run(async () =>
        {
            try
            {
                // Uses the application-stopping token, so a queued run still waiting for the lock
                // is abandoned on shutdown.
                var result = await RunQueuedAsync(jobId, trigger, _lifetime.ApplicationStopping);
                onCompleted?.Invoke(result);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger.Error($"Queued backup for job '{jobId}' failed to run.", ex); }
        });
        return true;
    }

    /// <summary>Queues every enabled job (used on startup).</summary>
    public int QueueAll(string trigger)
    {
        // Count is what calls TryQueue, so the return value is the number actually queued;
        // duplicates and license-blocked jobs are not counted.
        return _settingsProvider.LoadConfiguration().Jobs
            .Where(job => job.Enabled)
            .Count(job => TryQueue(job.Id, trigger));
    }

    /// <summary>Runs a job (waiting for the runner if busy) and returns its result.</summary>
    public async Task<BackupJob> RunAsync(string jobId, string trigger, CancellationToken cancellationToken)
    {
        var license = _license.GetStatus();
        if (!license.AllowsBackup)
            throw new InvalidOperationException(license.Message);
        // Same claim as TryQueue, but the caller gets an exception instead of false.
        if (!_queued.TryAdd(jobId, trigger))
            throw new InvalidOperationException("This job is already queued or running.");
        return await RunQueuedAsync(jobId, trigger, cancellationToken);
    }

    private async Task<BackupJob> RunQueuedAsync(string jobId, string trigger, CancellationToken cancellationToken)
    {
        try
        {
            // If this wait is cancelled, the outer finally still removes the claim, while the
            // inner finally does not run, so Release stays paired with a successful wait.
            await _runLock.WaitAsync(cancellationToken);
            try { return await ExecuteJobAsync(jobId, trigger, cancellationToken); }
            finally
            {
                // Cleared before releasing the lock, so the next run cannot be shown with the
                // previous job's info.
                _running = null;
                _runLock.Release();
            }
        }
        finally
        {
            _queued.TryRemove(jobId, out _);
        }
    }

    private async Task<BackupJob> ExecuteJobAsync(string jobId, string trigger, CancellationToken cancellationToken)
    {
        AgentConfiguration configuration;
        BackupJobDefinition? job;
        try
        {
            // Loaded at run time, not at queue time, so edits made while a job waited are used; a
            // job deleted meanwhile ends in the KeyNotFoundException below.
            configuration = _settingsProvider.LoadConfiguration();
            job = configuration.FindJob(jobId);
        }
        catch (Exception ex)
        {
            _logger.Error("Settings could not be loaded for a backup run.", ex);
            _runtimeState.SetStatus("ConfigurationError");
            throw;
        }
        // Thrown before _running and runtime state are touched, so no job state or retry is
        // recorded for an unknown id.
        if (job is null)
            throw new KeyNotFoundException($"Backup job '{jobId}' was not found.");

        _running = new RunningJobInfo(job.Id, job.Name, trigger, DateTime.Now);
        _runtimeState.BackupStarted(job.Name);
        _logger.Info($"Backup run started. Job: '{job.Name}', trigger: {trigger}.");

        var settings = _settingsProvider.BuildJobSettings(configuration, job);
        TelegramService? telegramService = null;
        BackupJob result;
        try
        {
            // A Telegram client is created only when enabled and a non-blank token exists;
            // otherwise BackupService receives null.
            if (settings.TelegramBackupEnabled && !string.IsNullOrWhiteSpace(settings.BotToken))
                telegramService = new TelegramService(settings.BotToken, settings.Proxy);

            var backupService = new BackupService(telegramService, _logger, _database);
            result = await backupService.ExecuteAsync(settings, trigger, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any non-cancellation error becomes a Failed result, so runtime state, retry
            // scheduling and JobCompleted still happen; cancellation skips all of them.
            result = new BackupJob
            {
                JobId = job.Id,
                JobName = job.Name,
                Trigger = trigger,
                StartedAt = DateTime.Now,
                CompletedAt = DateTime.Now,
                Status = BackupJobStatus.Failed,
                ErrorMessage = ex.Message
            };
            _logger.Error($"Backup run for job '{job.Name}' could not start.", ex);
            // Saving the failed run is best effort; a storage error here is swallowed so it cannot
            // replace the original failure.
            try { _database.SaveRun(result, settings.BackupPath); } catch { }
        }
        finally { telegramService?.Dispose(); }

        // Runs before retention, so the completed status is reported even if cleanup then takes
        // long.
        _runtimeState.BackupCompleted(result);
        UpdateJobState(job.Id, trigger, result);

        // After a successful run, enforce this job's own retention policy (if enabled).
        if ((result.Status is BackupJobStatus.Success or BackupJobStatus.PartialSuccess) && job.Retention.Enabled)
        {
            // Only after Success or PartialSuccess with retention enabled. A retention error is
            // logged and the run still counts as successful, while a cancellation propagates and
            // JobCompleted is not raised.
            try { await _cleanupService.ApplyJobRetentionAsync(configuration, job, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Error($"Retention policy for job '{job.Name}' failed.", ex);
            }
        }

        // Handler errors are contained and logged by type name only, so a subscriber cannot fail
        // the run.
        try { JobCompleted?.Invoke(result); }
        catch (Exception ex)
        {
            _logger.Warning($"A backup completion handler failed ({ex.GetType().Name}).");
        }

        return result;
    }

    private void UpdateJobState(string jobId, string trigger, BackupJob result)
    {
        try
        {
            // Takes the shared lock so this read-modify-write of the stored state is not
            // interleaved with other holders of JobStateLock.
            lock (JobStateLock)
            {
                var now = DateTime.UtcNow;
                var state = _database.GetJobState(jobId) ?? new JobState { JobId = jobId, CreatedUtc = now };
                state.LastRunUtc = now;
                state.LastStatus = result.Status.ToString();

                // A success clears the retry count, pending retry and alert time, so the next
                // failure starts again at retry 1.
                if (result.Status is BackupJobStatus.Success or BackupJobStatus.PartialSuccess)
                {
                    state.LastSuccessUtc = now;
                    state.RetryCount = 0;
                    state.RetryAtUtc = null;
                    state.LastAlertUtc = null;
                }
                else if (trigger is "Scheduled" or "Retry")
                {
                    // Example: a third failure sets RetryCount 3 and RetryAtUtc now plus 45
                    // minutes; a fourth leaves the count at 3 and clears RetryAtUtc.
                    if (state.RetryCount < MaxAutomaticRetries)
                    {
                        state.RetryCount++;
                        state.RetryAtUtc = now + TimeSpan.FromTicks(RetryDelay.Ticks * state.RetryCount);
                        _logger.Warning($"Scheduled backup failed; retry {state.RetryCount}/{MaxAutomaticRetries} at {state.RetryAtUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}.");
                    }
                    else
                    {
                        state.RetryAtUtc = null;
                        _logger.Warning("Scheduled backup failed and automatic retries are exhausted until the next scheduled time.");
                    }
                }

                _database.SaveJobState(state);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown, so the caller still receives the run result.
            _logger.Error("Scheduler state could not be updated after a backup run.", ex);
        }
    }
}
