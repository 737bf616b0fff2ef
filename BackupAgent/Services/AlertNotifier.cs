using BackupAgent.Core.Interfaces;
using BackupAgent.Data;
using BackupAgent.Scheduling;

namespace BackupAgent.Services;

/// <summary>
/// Sends one missed-backup alert per job over Telegram and/or Bale, as the Alerts settings and the
/// configured bots allow. A scheduled job is overdue when its last success (or, with none, the time
/// the scheduler first saw it) is older than MissedBackupHours, or than its typical period when
/// that is 0. LastAlertUtc keeps the alert from repeating until a success clears it. The scheduler
/// drives it on every tick.
/// </summary>
public sealed class AlertNotifier
{
    private readonly RuntimeSettingsProvider _settingsProvider;
    private readonly BackupDatabase _database;
    private readonly BackupCoordinator _coordinator;
    private readonly ILoggerService _logger;
    private readonly BaleNotificationService _bale;

    public AlertNotifier(RuntimeSettingsProvider settingsProvider, BackupDatabase database, BackupCoordinator coordinator, ILoggerService logger)
    {
        _settingsProvider = settingsProvider;
        _database = database;
        _coordinator = coordinator;
        _logger = logger;
        _bale = new BaleNotificationService(logger);
    }

    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        var configuration = _settingsProvider.LoadConfiguration();
        var alerts = configuration.Document.Alerts;
        // The tokens are empty when the licence does not allow the bots, so nothing is sent then.
        var telegram = alerts.NotifyTelegram && configuration.TelegramConfigured;
        var bale = alerts.NotifyBale && configuration.BaleConfigured;
        if (!alerts.MissedBackupAlertEnabled || (!telegram && !bale))
        {
            return;
        }

        var nowUtc = DateTime.UtcNow;
        // A job that is waiting or running is not reported: its run may be the one that is due.
        foreach (var job in configuration.Jobs.Where(job => job.Enabled && job.Schedule.Enabled && !_coordinator.IsQueued(job.Id)))
        {
            var limit = alerts.MissedBackupHours > 0
                ? TimeSpan.FromHours(alerts.MissedBackupHours)
                : ScheduleCalculator.GetTypicalPeriod(job.Schedule, DateTime.Now);
            var state = _database.GetJobState(job.Id);
            if (limit is null || state is null || state.LastAlertUtc is not null)
            {
                continue;
            }

            var lastSuccess = _database.GetLastSuccessUtc(job.Id);
            if (nowUtc - (lastSuccess ?? state.CreatedUtc) <= limit)
            {
                continue;
            }

            var text = $"⚠️ هشدار Backup AI: پشتیبان «{job.Name}» " + (lastSuccess is { } success
                ? $"از {success.ToLocalTime():yyyy-MM-dd HH:mm} تاکنون موفق نبوده است."
                : "تاکنون هیچ‌بار موفق نبوده است.");
            var sent = false;
            if (telegram)
            {
                try
                {
                    using var client = new TelegramService(configuration.TelegramBotToken, configuration.Proxy);
                    await client.SendMessageAsync(configuration.Document.Telegram.ChatId, text, cancellationToken);
                    sent = true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    _logger.Warning($"Missed-backup alert could not be sent to Telegram ({ex.GetType().Name}).");
                }
            }

            if (bale)
            {
                sent |= (await _bale.SendMessageAsync(configuration.BaleBotToken, configuration.Document.BaleNotifications.ChatId, text, cancellationToken)).Sent;
            }

            if (sent)
            {
                lock (BackupCoordinator.JobStateLock)
                {
                    var current = _database.GetJobState(job.Id) ?? state;
                    current.LastAlertUtc = nowUtc;
                    _database.SaveJobState(current);
                }

                _logger.Warning($"Missed-backup alert sent for job '{job.Name}'.");
            }
        }
    }
}
