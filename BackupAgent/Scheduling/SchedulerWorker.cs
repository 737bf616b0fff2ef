using BackupAgent.Core.Models;
using BackupAgent.Data;
using BackupAgent.Services;
using Microsoft.Extensions.Hosting;

namespace BackupAgent.Scheduling;

/// <summary>
/// Hosted scheduler. Marks the service Running, queues every enabled job once at start when
/// Schedule.RunImmediatelyOnStartup is set, and then on every tick keeps each scheduled job's
/// next due time (local-time schedules, stored in UTC), queues the job with trigger "Scheduled"
/// when it is due and "Retry" when its retry time has passed, reports the earliest next run and
/// lets AlertNotifier check for missed backups.
/// </summary>
public sealed class SchedulerWorker : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(10);
    private readonly RuntimeSettingsProvider _settingsProvider;
    private readonly BackupCoordinator _coordinator;
    private readonly BackupDatabase _database;
    private readonly AgentRuntimeState _runtimeState;
    private readonly LicenseService _license;
    private readonly AlertNotifier _alertNotifier;
    private readonly FileLogger _logger;
    private bool _licenseWarned;

    public SchedulerWorker(RuntimeSettingsProvider settingsProvider, BackupCoordinator coordinator, BackupDatabase database,
        AgentRuntimeState runtimeState, LicenseService license, AlertNotifier alertNotifier, FileLogger logger)
    {
        _settingsProvider = settingsProvider;
        _coordinator = coordinator;
        _database = database;
        _runtimeState = runtimeState;
        _license = license;
        _alertNotifier = alertNotifier;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _runtimeState.SetStatus("Running");
        try
        {
            if (_settingsProvider.LoadDocument().Schedule.RunImmediatelyOnStartup)
            {
                var queued = _coordinator.QueueAll("Startup");
                _logger.Info($"Run on startup: {queued} job(s) queued.");
            }
        }
        catch (FileNotFoundException)
        {
            // No settings saved yet: nothing is scheduled.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Error("Jobs could not be queued on startup.", ex);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                QueueDueJobs(DateTime.UtcNow);
                await _alertNotifier.CheckAsync(stoppingToken);
            }
            catch (FileNotFoundException)
            {
                // Until the window saves the settings there is nothing to schedule; checked again
                // on the next tick, without filling the log.
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A broken settings file is retried on the next tick.
                _logger.Error("The scheduler could not check the jobs.", ex);
            }

            await Task.Delay(Tick, stoppingToken);
        }
    }

    private void QueueDueJobs(DateTime nowUtc)
    {
        // The document alone is enough here, so no stored secret is decrypted on every tick.
        var jobs = ScheduledJobs(_settingsProvider.LoadDocument());
        var allowed = _license.GetStatus().AllowsBackup;
        // The coordinator refuses and warns on every queue attempt without a licence; the
        // scheduler warns once until backups are allowed again.
        if (!allowed && !_licenseWarned)
        {
            _logger.Warning("Scheduled backups are paused: the licence does not allow backups.");
        }

        _licenseWarned = !allowed;
        DateTime? earliest = null;
        foreach (var job in jobs)
        {
            var trigger = UpdateSchedule(job, nowUtc, out var nextUtc);
            if (trigger is not null && allowed)
            {
                _coordinator.TryQueue(job.Id, trigger);
            }

            if (nextUtc is not null && (earliest is null || nextUtc < earliest))
            {
                earliest = nextUtc;
            }
        }

        var nextLocal = earliest?.ToLocalTime();
        if (_runtimeState.NextBackupAt != nextLocal)
        {
            _runtimeState.SetNextBackup(nextLocal);
        }
    }

    /// <summary>
    /// Brings the job's stored schedule state up to date and returns the trigger to queue, if any.
    /// A missed time is run once and the next one is taken from now, so downtime does not replay
    /// every missed run.
    /// </summary>
    private string? UpdateSchedule(BackupJobDefinition job, DateTime nowUtc, out DateTime? nextUtc)
    {
        lock (BackupCoordinator.JobStateLock)
        {
            var state = _database.GetJobState(job.Id) ?? new JobState { JobId = job.Id, CreatedUtc = nowUtc };
            var signature = ScheduleCalculator.Signature(job.Schedule);
            var changed = false;
            string? trigger = null;
            if (state.ScheduleSignature != signature || state.NextDueUtc is null)
            {
                state.ScheduleSignature = signature;
                state.NextDueUtc = NextDueUtc(job.Schedule);
                changed = true;
            }
            else if (state.NextDueUtc <= nowUtc)
            {
                trigger = "Scheduled";
                state.NextDueUtc = NextDueUtc(job.Schedule);
                changed = true;
            }
            else if (state.RetryAtUtc <= nowUtc)
            {
                // The coordinator rewrites RetryAtUtc after the run, and refuses a second queue
                // while this one waits or runs.
                trigger = "Retry";
            }

            if (changed)
            {
                _database.SaveJobState(state);
            }

            nextUtc = state.RetryAtUtc is { } retry && retry < state.NextDueUtc ? retry : state.NextDueUtc;
            return trigger;
        }
    }

    private static IEnumerable<BackupJobDefinition> ScheduledJobs(AppSettingsDocument document)
        => RuntimeSettingsProvider.GetEffectiveJobs(document).Where(job => job.Enabled && job.Schedule.Enabled);

    private static DateTime? NextDueUtc(JobScheduleDefinition schedule)
        => ScheduleCalculator.GetNextOccurrence(schedule, DateTime.Now)?.ToUniversalTime();
}
