/*
 * Tests Telegram uploads, restore from Telegram parts and from saved files, Bale run reports and
 * the connection probe, mostly through InProcessAgent. Its bots record each API call per token, so
 * the tests can inspect the method, file name, bytes, file id and chat id of every call. The
 * settings builder fixes 1 MB parts and one retry, so the 2.5 MB random file always splits into
 * three parts. The last test starts the full agent instead, points both bot APIs at the same
 * recorder through environment variables, and checks that the trial sends nothing to either bot.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BackupAgent.Core.Models;
using BackupAgent.Services;
using BackupAgent.Services.Destinations;
using BackupAgent.Services.Restore;
using Microsoft.Data.Sqlite;

namespace BackupAgent.Tests;

/// <summary>
/// Telegram parts and restore, Bale reports and the connection test, run behind the licence
/// check (InProcessAgent), and the started agent's refusal of both bots in its trial.
/// </summary>
public class TelegramTests
{
    /// <summary>
    /// Parts are capped at 1 MB and a failed upload is retried once. The encryption password is set
    /// only when encrypt is true. Without a bale argument, BaleNotifications is an empty object, so
    /// no Bale report is configured.
    /// </summary>
    private static object Settings(string token, object job, bool encrypt = false, object? bale = null) => new
    {
        Backup = new { MaxPartSizeMB = 1, MaxRetryCount = 1 },
        Telegram = new { Enabled = true, BotTokenEncrypted = InProcessAgent.Protect(token), ChatId = "1001" },
        Encryption = new { Enabled = encrypt, PasswordEncrypted = encrypt ? InProcessAgent.Protect("secret-password") : "" },
        BaleNotifications = bale ?? new { },
        Jobs = new[] { job }
    };

    /// <summary>
    /// SendToLocal follows whether a path is given, so with no local path Telegram is the job's
    /// only destination.
    /// </summary>
    private static object TelegramJob(string source, string? local = null) =>
        new { Id = "job", Name = "job", SourcePath = source, SendToTelegram = true, SendToLocal = local is not null, LocalPath = local ?? "" };

    /// <summary>A source file of 2.5 MB that does not compress, so with 1 MB parts it makes three.</summary>
    private static (string Path, byte[] Data) BigFile(string folder)
    {
        // The fixed seed 5 gives the same bytes on every run. With 1,048,576-byte parts, 2,500,000
        // bytes split as 1,048,576 + 1,048,576 + 402,848, which is three parts.
        var data = new byte[2_500_000];
        new Random(5).NextBytes(data);
        var path = Path.Combine(folder, "big.bin");
        File.WriteAllBytes(path, data);
        return (path, data);
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 hash, the form compared against the manifest and the run
    /// record.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    [Fact]
    public async Task Backup_LargeFileToTelegram_SendsPartsAndManifest_AndAFailedSendLeavesLocalPartial()
    {
        // The recorder is shared; NewBotAsync registers a fresh token, so Received(token) sees
        // only this test's calls.
        var bots = await InProcessAgent.BotsAsync();
        var token = await InProcessAgent.NewBotAsync();
        using var agent = new InProcessAgent();
        var (source, data) = BigFile(agent.Folder("source"));
        agent.WriteSettings(Settings(token, TelegramJob(source)));

        var run = await agent.Coordinator.RunAsync("job", "Manual", CancellationToken.None);
        Assert.Equal(BackupJobStatus.Success, run.Status);
        var sent = bots.Received(token).Where(call => call.Method == "sendDocument").ToList();
        // The three parts go out in order, then the manifest, each as a sendDocument call.
        Assert.Equal(new[] { "big.bin.part001", "big.bin.part002", "big.bin.part003", "big.bin.manifest.json" }, sent.Select(call => call.FileName));
        Assert.All(sent, call => Assert.Equal("1001", call.ChatId));
        // The first part is exactly 1,048,576 bytes, so MaxPartSizeMB counts binary megabytes.
        Assert.Equal(1024 * 1024, sent[0].Content!.Length);
        // For a single-file source without encryption, the three parts join back to the file's own
        // bytes, not to an archive of it.
        Assert.Equal(data, sent.Take(3).SelectMany(call => call.Content!).ToArray());
        var manifest = JsonSerializer.Deserialize<TelegramBackupManifest>(sent[3].Content, TelegramBackupManifest.JsonOptions)!;
        Assert.Equal(Sha(data), manifest.Sha256);
        Assert.Equal(new[] { 1, 2, 3 }, manifest.Parts.Select(part => part.Number));
        // Each manifest entry carries the hash of the bytes that were actually sent for that part.
        Assert.Equal(sent.Take(3).Select(call => Sha(call.Content!)), manifest.Parts.Select(part => part.Sha256));

        var id = run.Id.ToString("N");
        var parts = agent.Database.GetTelegramParts(id);
        // The database keeps the file ids Telegram returned, in part order, for later restores.
        Assert.Equal(sent.Take(3).Select(call => call.FileId), parts.Select(part => part.FileId));
        Assert.Equal(manifest.Parts.Select(part => part.Sha256), parts.Select(part => part.Sha256));
        // The run's message id is the one returned for the first part.
        Assert.Equal(sent[0].MessageId, run.TelegramMessageId);
        Assert.Equal(Sha(data), agent.Database.GetRun(id)!.ArchiveSha256);
        // One destination row: Telegram succeeded with no retries.
        Assert.Equal(("Telegram", 1L, 0L), Destinations(agent, id).Single());

        // The stand-in refuses an unknown token on every attempt: one retry, then Telegram fails
        // and the local copy still makes the run a partial success with no parts recorded.
        var local = agent.Folder("local");
        agent.WriteSettings(Settings("999:unknown", TelegramJob(source, local)));
        var partial = await agent.Coordinator.RunAsync("job", "Manual", CancellationToken.None);
        Assert.Equal(BackupJobStatus.PartialSuccess, partial.Status);
        // One retry, matching MaxRetryCount 1, before Telegram is given up.
        Assert.Equal(1, partial.RetryCount);
        Assert.Contains("Telegram: Telegram upload failed", partial.ErrorMessage);
        Assert.Contains("Unauthorized", partial.ErrorMessage);
        id = partial.Id.ToString("N");
        // A failed upload records no parts, so a restore cannot try to fetch them.
        Assert.Empty(agent.Database.GetTelegramParts(id));
        // Rows come in insertion order: Telegram failed after one retry, while Local / Network
        // succeeded first time.
        Assert.Equal(new[] { ("Telegram", 0L, 1L), ("Local / Network", 1L, 0L) }, Destinations(agent, id));
        Assert.Equal("PartialSuccess", agent.Database.GetRun(id)!.Status);
        // The local folder holds one file, the source's raw bytes.
        Assert.Equal(data, File.ReadAllBytes(Assert.Single(Directory.GetFiles(local))));
    }

    /// <summary>
    /// Reads run_destinations straight from the agent's SQLite file as (name, success,
    /// retry_count), in rowid order so the insertion order of the destinations can be asserted.
    /// </summary>
    private static List<(string Name, long Success, long Retries)> Destinations(InProcessAgent agent, string runId)
    {
        using var connection = new SqliteConnection($"Data Source={agent.Database.DatabaseFile}");
        connection.Open();
        using var command = new SqliteCommand("SELECT name, success, retry_count FROM run_destinations WHERE run_id = @id ORDER BY rowid", connection);
        command.Parameters.AddWithValue("@id", runId);
        using var reader = command.ExecuteReader();
        var rows = new List<(string, long, long)>();
        while (reader.Read()) rows.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2)));
        return rows;
    }

    [Fact]
    public async Task Restore_TelegramOnlyEncryptedRun_DownloadsJoinsAndChecksParts()
    {
        var bots = await InProcessAgent.BotsAsync();
        var token = await InProcessAgent.NewBotAsync();
        using var agent = new InProcessAgent();
        var source = agent.Folder("source");
        var (_, data) = BigFile(source);
        // Non-ASCII content in a second file checks that text survives the zip, the encryption and
        // the restore.
        File.WriteAllText(Path.Combine(source, "note.txt"), "یادداشت");
        agent.WriteSettings(Settings(token, TelegramJob(source), encrypt: true));
        var run = await agent.Coordinator.RunAsync("job", "Manual", CancellationToken.None);
        Assert.Equal(BackupJobStatus.Success, run.Status);
        Assert.Equal(3, run.TelegramParts.Count);
        // An encrypted run uploads a .zip.enc archive in parts; the "part00" prefix fits because
        // there are only three parts, each numbered with one digit.
        Assert.All(run.TelegramParts, part => Assert.EndsWith(".zip.enc.part00" + part.PartNumber, part.FileName));

        var target = Path.Combine(agent.Root, "restored");
        var operation = await agent.RestoreAsync(run.Id.ToString("N"), target);
        Assert.True(operation.Status == "Success", operation.Error);
        // The archive restores under a folder named after the source folder.
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(target, "source", "big.bin")));
        Assert.Equal("یادداشت", File.ReadAllText(Path.Combine(target, "source", "note.txt")));
        // One getFile call is made per stored part, in the same order as the parts.
        Assert.Equal(run.TelegramParts.Select(part => part.FileId), bots.Received(token).Where(call => call.Method == "getFile").Select(call => call.FileId));
    }

    [Fact]
    public async Task RestoreFromFiles_SavedPartsAndManifest_GiveTheFileBack_AndAMissingPartIsRefused()
    {
        var bots = await InProcessAgent.BotsAsync();
        var token = await InProcessAgent.NewBotAsync();
        using var agent = new InProcessAgent();
        var (source, data) = BigFile(agent.Folder("source"));
        agent.WriteSettings(Settings(token, TelegramJob(source)));
        Assert.Equal(BackupJobStatus.Success, (await agent.Coordinator.RunAsync("job", "Manual", CancellationToken.None)).Status);

        // Saved from the chat under the names they were sent with.
        var saved = agent.Folder("saved");
        // The sent parts and manifest are written out under the file names they were sent with.
        var files = bots.Received(token).Where(call => call.Method == "sendDocument").Select(call =>
        {
            var path = Path.Combine(saved, call.FileName!);
            File.WriteAllBytes(path, call.Content!);
            return path;
        }).Reverse().ToList();
        var target = Path.Combine(agent.Root, "restored");
        // The run was not encrypted, so the null argument here carries no password.
        await RestoreEngine.RestoreFromFilesAsync(files, target, null, new RestoreProgress(), CancellationToken.None);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(target, "big.bin")));

        // Dropping part 2 leaves parts 1 and 3 and the manifest.
        files.RemoveAll(path => path.EndsWith(".part002"));
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() =>
            RestoreEngine.RestoreFromFilesAsync(files, Path.Combine(agent.Root, "second"), null, new RestoreProgress(), CancellationToken.None));
        Assert.Contains("missing", refused.Message);
        // The refused restore leaves this folder without a single file at its top level.
        Assert.Empty(Directory.GetFiles(Path.Combine(agent.Root, "second")));
    }

    [Fact]
    public async Task BaleReport_AfterARun_ReachesTheChat_OnlyWhenBaleIsConfigured()
    {
        var bots = await InProcessAgent.BotsAsync();
        var bale = await InProcessAgent.NewBotAsync();
        using var agent = new InProcessAgent();
        var source = Path.Combine(agent.Folder("source"), "a.txt");
        File.WriteAllText(source, "alpha");
        var job = new { Id = "docs", Name = "اسناد", SourcePath = source, SendToTelegram = false, SendToLocal = true, LocalPath = agent.Folder("local") };
        // The Telegram token never sends because the job has SendToTelegram off; only the Bale
        // token and chat id change between cases.
        object Configured(string token, string chatId) => Settings("1:unused", job, bale: new { BotTokenEncrypted = InProcessAgent.Protect(token), ChatId = chatId });

        agent.WriteSettings(Configured(bale, "2002"));
        var run = await agent.Coordinator.RunAsync("docs", "Manual", CancellationToken.None);
        Assert.Equal(BackupJobStatus.Success, run.Status);
        Assert.True(run.BaleNotificationSent);
        // The Bale bot got exactly one call: a sendMessage to chat 2002.
        var report = Assert.Single(bots.Received(bale));
        Assert.Equal(("sendMessage", "2002"), (report.Method, report.ChatId));
        // The report quotes the job's name in « » and carries the status line the test expects.
        Assert.Contains("«اسناد»", report.Text);
        Assert.Contains("وضعیت: ✅ موفق", report.Text);

        // No chat id: Bale is not configured and nothing is sent. A refused token is kept on the run.
        agent.WriteSettings(Configured(bale, ""));
        // Null means no report was attempted, which differs from false, a report that was refused.
        Assert.Null((await agent.Coordinator.RunAsync("docs", "Manual", CancellationToken.None)).BaleNotificationSent);
        // The Bale bot still has only its first call.
        Assert.Single(bots.Received(bale));
        agent.WriteSettings(Configured("2:refused", "2002"));
        var refused = await agent.Coordinator.RunAsync("docs", "Manual", CancellationToken.None);
        // A refused report leaves the run successful and sets BaleNotificationSent to false.
        Assert.Equal((BackupJobStatus.Success, false), (refused.Status, refused.BaleNotificationSent));
        Assert.Contains("Unauthorized", refused.BaleNotificationError);
    }

    [Fact]
    public async Task ConnectionTest_AcceptsAKnownToken_RefusesAWrongOne_AndGoesThroughTheProxy()
    {
        var token = await InProcessAgent.NewBotAsync();
        // One 8-second budget covers every probe below.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        using (var telegram = new TelegramService(token, new ProxySettings()))
            Assert.True(await telegram.TestConnectionAsync(timeout.Token));
        using (var wrong = new TelegramService("1:wrong", new ProxySettings()))
            Assert.False(await wrong.TestConnectionAsync(timeout.Token));

        // Through a proxy that is not there the probe cannot reach the stand-in, so it throws.
        foreach (var type in new[] { ProxyType.Http, ProxyType.Socks5 })
        {
            // Both proxy types must raise HttpRequestException rather than return false.
            using var proxied = new TelegramService(token, new ProxySettings { Enabled = true, Type = type, Host = "127.0.0.1", Port = 9, Username = "u", Password = "p" });
            await Assert.ThrowsAsync<HttpRequestException>(() => proxied.TestConnectionAsync(timeout.Token));
        }
    }

    [Fact]
    public async Task StartedAgent_InTrial_RefusesTelegramAndBale()
    {
        var bots = await InProcessAgent.BotsAsync();
        var token = await InProcessAgent.NewBotAsync();
        var bale = await InProcessAgent.NewBotAsync();
        // The environment variables point the started agent's Telegram and Bale clients at the
        // recorder.
        using var agent = await AgentHost.StartAsync(environment: new Dictionary<string, string>
        {
            ["BACKUPAI_TELEGRAM_API_URL"] = bots.BaseUrl,
            ["BACKUPAI_BALE_API_URL"] = bots.BaseUrl
        });
        var source = Path.Combine(agent.Folder("source"), "a.txt");
        File.WriteAllText(source, "alpha");
        agent.WriteSettings(new
        {
            Telegram = new { Enabled = true, BotTokenEncrypted = agent.Protect(token), ChatId = "1001" },
            BaleNotifications = new { BotTokenEncrypted = agent.Protect(bale), ChatId = "2002" },
            Jobs = new object[]
            {
                new { Id = "telegram", Name = "telegram", SourcePath = source, SendToTelegram = true },
                new { Id = "both", Name = "both", SourcePath = source, SendToTelegram = true, SendToLocal = true, LocalPath = agent.Folder("local") }
            }
        });

        var runs = await agent.BackupAsync();
        var telegram = runs.First(run => run.GetProperty("jobId").GetString() == "telegram");
        // A Telegram-only job fails in the trial with the exact refusal text, since it has no
        // other destination.
        Assert.Equal("Failed", telegram.GetProperty("status").GetString());
        Assert.Equal("ارسال به تلگرام در دورهٔ آزمایشی غیرفعال است و این کار مقصد دیگری ندارد؛ پوشهٔ محلی، S3 یا FTP را هم انتخاب کنید یا لایسنس بگیرید.",
            telegram.GetProperty("error").GetString());
        var both = runs.First(run => run.GetProperty("jobId").GetString() == "both");
        Assert.Equal("Success", both.GetProperty("status").GetString());
        // The job with a local folder still succeeds, with zero Telegram parts.
        Assert.Equal(0, both.GetProperty("telegramParts").GetInt32());
        // Neither bot received any call, not even the Bale report after each run.
        Assert.Empty(bots.Received(token));
        Assert.Empty(bots.Received(bale));
    }
}
