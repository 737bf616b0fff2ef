using BackupAgent.Data;
using BackupAgent.Scheduling;
using BackupAgent.Services;
using BackupAgent.Services.Restore;
using BackupAgent.Stubs;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupAgent.Tests;

/// <summary>
/// The agent's singletons built in this process as Program joins them, but with the settings read
/// by a RuntimeSettingsProvider that has no LicenseService, which the code allows and which lets
/// the bots run: the jobs behind the licence check are tested through this. Each instance has its
/// own settings file and database; all share the process's data directory (TestProcessDataDirectory)
/// and one Bot API stand-in.
/// </summary>
public sealed class InProcessAgent : IDisposable
{
    private static readonly Lazy<Task<BotApiServer>> SharedBots = new(StartBotsAsync);

    public string Root { get; } = Directory.CreateTempSubdirectory("bai-inprocess-").FullName;
    public string SettingsFile => Path.Combine(Root, "appsettings.json");
    public FileLogger Logger { get; } = new();
    public RuntimeSettingsProvider Settings { get; }
    public BackupDatabase Database { get; }
    public ApplicationLifetime Lifetime { get; } = new(NullLogger<ApplicationLifetime>.Instance);
    public AgentRuntimeState RuntimeState { get; } = new(new AgentStateStore());
    public LicenseService License { get; }
    public BackupCoordinator Coordinator { get; }
    public RestoreService Restore { get; }

    public InProcessAgent()
    {
        Settings = new RuntimeSettingsProvider(SettingsFile);
        Database = new BackupDatabase(Path.Combine(Root, "backup.db"));
        License = new LicenseService(Logger, Path.Combine(Root, "license.lic"), Path.Combine(Root, "trial.dat"), useRegistry: false);
        Coordinator = new BackupCoordinator(Settings, Logger, RuntimeState, Database,
            new BackupCleanupService(Settings, Database, Logger), Lifetime, License);
        Restore = new RestoreService(Database, Settings, Logger, Lifetime);
    }

    /// <summary>
    /// The one Bot API stand-in of this process, for Telegram and Bale alike; the agent's clients
    /// find it through BACKUPAI_TELEGRAM_API_URL and BACKUPAI_BALE_API_URL, set when it starts.
    /// </summary>
    public static Task<BotApiServer> BotsAsync() => SharedBots.Value;

    /// <summary>A bot token of the caller's own, known to the stand-in, so tests do not see each other's calls.</summary>
    public static async Task<string> NewBotAsync()
    {
        var token = $"{Random.Shared.Next(100000, 999999)}:{Guid.NewGuid():N}";
        (await BotsAsync()).AddBot(token);
        return token;
    }

    public static string Protect(string secret) => new WindowsDpapiSecretProtectionService().Protect(secret);

    public void WriteSettings(object settings) => File.WriteAllText(SettingsFile, System.Text.Json.JsonSerializer.Serialize(settings));

    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>Starts a restore through RestoreService and waits until it ends.</summary>
    public async Task<RestoreOperation> RestoreAsync(string runId, string target, string password = "")
    {
        var operation = Restore.Start(runId, target, password);
        for (var attempt = 0; attempt < 600 && operation.CompletedAt is null; attempt++) await Task.Delay(100);
        return operation;
    }

    private static async Task<BotApiServer> StartBotsAsync()
    {
        var server = await BotApiServer.StartAsync();
        Environment.SetEnvironmentVariable("BACKUPAI_TELEGRAM_API_URL", server.BaseUrl);
        Environment.SetEnvironmentVariable("BACKUPAI_BALE_API_URL", server.BaseUrl);
        return server;
    }

    public void Dispose()
    {
        Lifetime.StopApplication();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
