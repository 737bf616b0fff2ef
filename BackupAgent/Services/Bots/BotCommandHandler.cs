using System.Text;
using BackupAgent.Core.Models;
using BackupAgent.Data;
using BackupAgent.Scheduling;

namespace BackupAgent.Services.Bots;

/// <summary>
/// Answers chat commands for both bots. /start answers with the chat id, which the user pastes
/// into the management window; every other command is taken only from the chat configured for that
/// bot: /status, and /backup [job] (by id, name or number; all jobs without one), which also
/// reports back when each run ends.
/// </summary>
public sealed class BotCommandHandler
{
    public const string Trigger = "Bot";
    private readonly RuntimeSettingsProvider _settingsProvider;
    private readonly BackupCoordinator _coordinator;
    private readonly BackupDatabase _database;
    private readonly AgentRuntimeState _runtimeState;
    private readonly LicenseService _license;

    public BotCommandHandler(RuntimeSettingsProvider settingsProvider, BackupCoordinator coordinator, BackupDatabase database,
        AgentRuntimeState runtimeState, LicenseService license)
    {
        _settingsProvider = settingsProvider;
        _coordinator = coordinator;
        _database = database;
        _runtimeState = runtimeState;
        _license = license;
    }

    /// <summary>
    /// Returns the reply to send now; <paramref name="notify"/> later sends the result of each
    /// backup the command queued.
    /// </summary>
    public string Handle(BotPlatform platform, string chatId, string text, Action<string> notify)
    {
        var words = text.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // In groups Telegram appends the bot's name: "/status@my_bot".
        var command = words.Length == 0 ? string.Empty : words[0].Split('@')[0].ToLowerInvariant();
        if (command == "/start")
        {
            return $"شناسهٔ این گفتگو: {chatId}\nاین شناسه را در برنامهٔ مدیریت Backup AI وارد کنید.";
        }

        var configuration = _settingsProvider.LoadConfiguration();
        var allowedChat = platform == BotPlatform.Bale ? configuration.Document.BaleNotifications.ChatId : configuration.Document.Telegram.ChatId;
        if (string.IsNullOrWhiteSpace(allowedChat) || allowedChat.Trim() != chatId)
        {
            return "این گفتگو برای مدیریت این سرور ثبت نشده است.";
        }

        return command switch
        {
            "/status" => Status(configuration),
            "/backup" => Backup(configuration, words.Length > 1 ? words[1] : null, notify),
            _ => "دستورها:\n/status وضعیت سرویس و کارها\n/backup [کار] پشتیبان‌گیری فوری (بدون نام: همهٔ کارها)\n/start شناسهٔ این گفتگو"
        };
    }

    private string Status(AgentConfiguration configuration)
    {
        var snapshot = _runtimeState.GetSnapshot();
        var reply = new StringBuilder($"وضعیت سرویس: {snapshot.Status}\nلایسنس: {_license.GetStatus().Message}");
        if (_coordinator.Running is { } running)
        {
            reply.Append($"\nدر حال اجرا: «{running.JobName}»");
        }

        foreach (var job in configuration.Jobs)
        {
            var state = _database.GetJobState(job.Id);
            var next = job.Enabled && job.Schedule.Enabled && state?.NextDueUtc is { } due ? due.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—";
            reply.Append($"\n• {job.Name}: اجرای بعدی {next}، آخرین نتیجه {state?.LastStatus ?? "—"}");
        }

        return reply.ToString();
    }

    private string Backup(AgentConfiguration configuration, string? jobName, Action<string> notify)
    {
        var license = _license.GetStatus();
        if (!license.AllowsBackup)
        {
            return license.Message;
        }

        var jobs = jobName is null ? configuration.Jobs.Where(job => job.Enabled).ToList() : new[] { configuration.FindJob(jobName) }.OfType<BackupJobDefinition>().ToList();
        if (jobs.Count == 0)
        {
            return jobName is null ? "هیچ کار فعالی تعریف نشده است." : "کار پیدا نشد.";
        }

        return string.Join("\n", jobs.Select(job => _coordinator.TryQueue(job.Id, Trigger, result => notify(Report(result)))
            ? $"«{job.Name}» در صف اجرا قرار گرفت."
            : $"«{job.Name}» از قبل در صف یا در حال اجراست."));
    }

    private static string Report(BackupJob result)
    {
        return $"پشتیبان «{result.JobName}»: {BaleNotificationService.StatusLabel(result.Status)}" + (string.IsNullOrWhiteSpace(result.ErrorMessage) ? string.Empty : "\n" + result.ErrorMessage);
    }
}
