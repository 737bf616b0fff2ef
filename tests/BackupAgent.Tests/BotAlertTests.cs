/*
 * Drives missed-backup alerts and bot commands in this process through InProcessAgent. Every bot
 * call lands on the shared Bot API server from InProcessAgent.BotsAsync, and a separately started
 * AgentHost is checked for silence. Each test takes its own token from NewBotAsync, so
 * bots.Received(token) holds only that test's calls. MessagesAsync polls that record until enough
 * sendMessage calls reach a chat, so most assertions wait on the background workers instead of
 * guessing a delay.
 */
using BackupAgent.Data;
using BackupAgent.Scheduling;
using BackupAgent.Services;
using BackupAgent.Services.Bots;
using BackupAgent.Stubs;

namespace BackupAgent.Tests;

/// <summary>
/// Missed-backup alerts and bot commands, as Program joins them, behind the licence check
/// (InProcessAgent); the started agent in its trial does not answer the bot.
/// </summary>
public class BotAlertTests
{
    /// <summary>
    /// Serialized into appsettings.json: Telegram is on, with the token encrypted through
    /// InProcessAgent.Protect and ChatId 4004, plus one local-only job "docs". When no alerts
    /// object is given, an empty one is used, so Alerts is always present.
    /// </summary>
    private static object Settings(string token, string source, string local, object? alerts = null) => new
    {
        Telegram = new { Enabled = true, BotTokenEncrypted = InProcessAgent.Protect(token), ChatId = "4004" },
        Alerts = alerts ?? new { },
        Jobs = new[] { new { Id = "docs", Name = "docs", SourcePath = source, SendToTelegram = false, SendToLocal = true, LocalPath = local } }
    };

    private static async Task<List<BotApiCall>> MessagesAsync(BotApiServer bots, string token, string chatId, int count)
    {
        // 300 polls 100 ms apart, so about 30 seconds before the TimeoutException below.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            // Where and ToList keep the order bots.Received gives, so callers can pick replies by
            // index.
            var messages = bots.Received(token).Where(call => call.Method == "sendMessage" && call.ChatId == chatId).ToList();
            // The check is at least count, not exactly count, so extra messages pass here; tests
            // that need an exact number assert it themselves.
            if (messages.Count >= count) return messages;
            await Task.Delay(100);
        }

        throw new TimeoutException($"Fewer than {count} message(s) reached chat {chatId}.");
    }

    [Fact]
    public async Task MissedBackup_GetsExactlyOneAlert_NotOnePerTick()
    {
        var bots = await InProcessAgent.BotsAsync();
        var token = await InProcessAgent.NewBotAsync();
        using var agent = new InProcessAgent();
        // MissedBackupHours is 1 and the job state below was created two hours ago, so the job is
        // overdue on the first tick.
        agent.WriteSettings(Settings(token, agent.Folder("source"), agent.Folder("local"), new { MissedBackupHours = 1, NotifyBale = false }));
        // Known to the scheduler for two hours and never successful.
        agent.Database.SaveJobState(new JobState { JobId = "docs", CreatedUtc = DateTime.UtcNow.AddHours(-2) });
        // The scheduler gets an AlertNotifier over the same settings, database and coordinator, so
        // its ticks read the job state saved above.
        using var scheduler = new SchedulerWorker(agent.Settings, agent.Coordinator, agent.Database, agent.RuntimeState, agent.License,
            new AlertNotifier(agent.Settings, agent.Database, agent.Coordinator, agent.Logger), agent.Logger);
        await scheduler.StartAsync(CancellationToken.None);

        // Assert.Single checks that exactly one message had reached chat 4004 when the first was
        // seen.
        var alert = Assert.Single(await MessagesAsync(bots, token, "4004", 1));
        Assert.Contains("«docs»", alert.Text);
        // Two more ticks of the scheduler.
        await Task.Delay(TimeSpan.FromSeconds(21));
        // This counts every sendMessage under this token, not only those to 4004, so a repeated
        // alert to any chat fails the test.
        Assert.Single(bots.Received(token), call => call.Method == "sendMessage");
        // The alert must also be recorded on the saved job state, not only sent.
        Assert.NotNull(agent.Database.GetJobState("docs")!.LastAlertUtc);
        await scheduler.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Bot_StartGivesChatId_BackupFromConfiguredChatRuns_OtherChatIsRefused()
    {
        var bots = await InProcessAgent.BotsAsync();
        var trialToken = await InProcessAgent.NewBotAsync();
        // The separately started agent is pointed at the same server through
        // BACKUPAI_TELEGRAM_API_URL, so any reply it made would show up under trialToken.
        using var trial = await AgentHost.StartAsync(null, new Dictionary<string, string> { ["BACKUPAI_TELEGRAM_API_URL"] = bots.BaseUrl });
        trial.WriteSettings(new { Telegram = new { Enabled = true, BotTokenEncrypted = trial.Protect(trialToken), ChatId = "4004" } });
        bots.QueueMessage(trialToken, 4004, "/start");
        // Timed from when its settings and /start are in place, so the wait at the end can top up
        // to 15 seconds in all.
        var trialWritten = System.Diagnostics.Stopwatch.StartNew();

        var token = await InProcessAgent.NewBotAsync();
        using var agent = new InProcessAgent();
        var local = agent.Folder("local");
        var source = agent.Folder("source");
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        agent.WriteSettings(Settings(token, source, local));
        // The command worker reads this agent's settings file, so it polls with token and holds
        // ChatId 4004 as the configured chat.
        using var worker = new TelegramStartCommandWorker(agent.Settings,
            new BotCommandHandler(agent.Settings, agent.Coordinator, agent.Database, agent.RuntimeState, agent.License), agent.Logger);
        await worker.StartAsync(CancellationToken.None);

        // Chat 555 is not the configured chat, yet its /start reply still carries its own id.
        bots.QueueMessage(token, 555, "/start");
        Assert.Contains("555", (await MessagesAsync(bots, token, "555", 1))[0].Text);
        bots.QueueMessage(token, 555, "/backup docs");
        // Index 1 is the reply to /backup docs, because index 0 is the reply to /start; 555 must
        // not start a run.
        Assert.Contains("ثبت نشده", (await MessagesAsync(bots, token, "555", 2))[1].Text);

        // From the configured chat, replies[0] must carry the queued text and replies[1] the check
        // mark, and the one-file source leaves exactly one copy in local.
        bots.QueueMessage(token, 4004, "/backup 1");
        var replies = await MessagesAsync(bots, token, "4004", 2);
        Assert.Contains("در صف", replies[0].Text);
        Assert.Contains("✅", replies[1].Text);
        Assert.Single(Directory.GetFiles(local));
        // ListRuns(1)[0] is read as the newest run; its Trigger must equal
        // BotCommandHandler.Trigger.
        Assert.Equal(BotCommandHandler.Trigger, agent.Database.ListRuns(1)[0].Trigger);

        await worker.StopAsync(CancellationToken.None);
        // The started agent is in its trial: its bot has no token, so /start got no answer, though
        // its worker has read the settings again since they were written.
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, 15 - trialWritten.Elapsed.TotalSeconds)));
        // Not a single call of any method reached the server under trialToken.
        Assert.Empty(bots.Received(trialToken));
    }
}
