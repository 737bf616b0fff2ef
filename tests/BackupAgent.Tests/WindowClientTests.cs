/*
 * Drives the management window's own clients against one real agent, started by WindowAgentFixture
 * and shared by every test in the class. A module initializer points BACKUPAI_DATA_DIR at a fresh
 * temporary folder before anything reads AgentPaths, so the settings SettingsManager saves and the
 * database the agent writes sit in one place. The fixture then publishes the agent's port through
 * BACKUPAI_API_PORT. Each test saves jobs with SaveJobs, queues work through AgentApiClient, waits
 * for the agent to go idle, and reads status, runs or restore progress back. Each save replaces
 * the job list, but run history stays, so tests find their runs by distinct job names.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using BackupAgent.Core.Licensing;
using BackupAgent.Core.Models;
using BackupAgent.Stubs;
using BackupAgent.UI;

namespace BackupAgent.Tests;

/// <summary>
/// AgentPaths fixes its data directory on first use in a process, and the window's clients find the
/// agent's key, settings and secret key through it. So this test process gets a data directory of
/// its own before any test runs, and the agent the window tests start shares it.
/// </summary>
internal static class TestProcessDataDirectory
{
    /// <summary>
    /// A module initializer runs when the assembly loads, before any test or AgentPaths access, so
    /// AgentPaths fixes its directory from this variable.
    /// </summary>
    [ModuleInitializer]
    internal static void Set()
    {
        // The "N" format gives a hyphen-free GUID, so each test process gets its own folder under
        // bai-tests.
        var directory = Path.Combine(Path.GetTempPath(), "bai-tests", "process-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("BACKUPAI_DATA_DIR", directory);
        // The folder is removed at process exit; an IOException, such as a file the agent still
        // holds open, is swallowed so exit does not fail.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(directory, true); } catch (IOException) { } };
    }
}

/// <summary>One agent on the test process's data directory; the window's client reads its port from BACKUPAI_API_PORT.</summary>
public sealed class WindowAgentFixture : IAsyncLifetime
{
    /// <summary>
    /// The property is assigned in InitializeAsync, which xUnit completes before it constructs the
    /// test class that reads it.
    /// </summary>
    public AgentHost Agent { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The agent uses the same data directory as AgentPaths, so jobs and secrets saved by the
        // window's SettingsManager are what it reads.
        Agent = await AgentHost.StartAsync(dataDirectory: AgentPaths.DataDirectory);
        // The port is only known once the agent has started, and it is set before any test
        // constructs its AgentApiClient.
        Environment.SetEnvironmentVariable("BACKUPAI_API_PORT", Agent.Port.ToString());
    }

    public Task DisposeAsync()
    {
        // The null-conditional call covers a failed StartAsync, where Agent was never assigned.
        Agent?.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>The management window's calls, made through its own clients against a started agent.</summary>
public class WindowClientTests(WindowAgentFixture fixture) : IClassFixture<WindowAgentFixture>
{
    /// <summary>
    /// Read in a field initializer, which works because the class fixture is already initialised
    /// when xUnit builds each test instance.
    /// </summary>
    private readonly AgentHost _agent = fixture.Agent;
    private readonly AgentApiClient _client = new();
    private readonly SettingsManager _settings = new();

    /// <summary>Saves local-folder jobs through SettingsManager, as the jobs page does; a "broken" job's source is missing.</summary>
    private List<BackupJobDefinition> SaveJobs(Action<AppSettingsDocument>? change, params string[] names)
    {
        // A fresh document is saved, so only the jobs named in this call exist afterwards; jobs
        // from earlier tests are dropped.
        var document = new AppSettingsDocument();
        document.Jobs = names.Select(name =>
        {
            // Each job gets its own source and local folder holding one file, a.txt, with content
            // like "alpha restore" for the job "restore", which later checks compare.
            var source = _agent.Folder(name + "-source");
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha " + name);
            return new BackupJobDefinition
            {
                Name = name, SourcePath = name.StartsWith("broken") ? Path.Combine(source, "gone") : source, SendToTelegram = false,
                SendToLocal = true, LocalPath = _agent.Folder(name + "-local"), Schedule = new JobScheduleDefinition { Enabled = false }
            };
        }).ToList();
        // The callback runs after the jobs are built and before saving, so callers can change
        // other sections such as encryption.
        change?.Invoke(document);
        _settings.Save(document);
        return document.Jobs;
    }

    private async Task<RunItem> BackupAsync(string jobName)
    {
        await _client.QueueBackupAsync(jobName);
        // Waiting for idle ensures the run has finished and is recorded before the run list is
        // read.
        await _agent.WaitIdleAsync();
        return (await _client.GetRunsAsync(200)).First(run => run.JobName == jobName);
    }

    private async Task<RestoreStatusResponse> RestoreAsync(string runId, string target)
    {
        // A null operation id means the agent refused, and its message becomes the assertion text.
        // The null password leaves the agent to use the stored one.
        var (operationId, message) = await _client.StartRestoreAsync(runId, target, null);
        Assert.True(operationId is not null, message);
        RestoreStatusResponse? status;
        // Polls every 200 ms until the status is no longer "Running"; a null status ends the loop
        // too. There is no timeout.
        do
        {
            await Task.Delay(200);
            status = await _client.GetRestoreStatusAsync(operationId);
        }
        while (status is { Status: "Running" });
        return status!;
    }

    [Fact]
    public async Task Status_ShowsTrialLicenceAndJobs()
    {
        SaveJobs(null, "status");
        var status = await _client.GetStatusAsync();
        Assert.False(string.IsNullOrEmpty(status!.Status));
        // No licence has been activated in the fresh data directory, so the agent reports a trial,
        // which allows backups but not bots.
        Assert.Equal("Trial", status.License!.State);
        Assert.True(status.License.AllowsBackup);
        Assert.False(status.License.BotsAllowed);
        var job = Assert.Single(status.Jobs);
        Assert.Equal("status", job.Name);
        Assert.True(job.Enabled);
        Assert.False(job.Scheduled);
    }

    [Fact]
    public async Task BackUpNow_QueuesEveryEnabledJob_AndStatusShowsTheLastBackup()
    {
        SaveJobs(null, "now1", "now2");
        // The reply starts with the number of jobs queued; two enabled jobs give "2 ".
        Assert.StartsWith("2 ", (await _client.QueueBackupAsync())!.Message);
        await _agent.WaitIdleAsync();
        var status = await _client.GetStatusAsync();
        Assert.Equal("Success", status!.LastBackupStatus);
        Assert.NotNull(status.LastBackupCompletedAt);
        Assert.Equal(0, status.QueuedCount);
        Assert.All(status.Jobs, job => Assert.Equal("Success", job.LastStatus));
    }

    [Fact]
    public async Task RunOneJob_QueuesOnlyThatJob_AndAnUnknownJobIsRefused()
    {
        var jobs = SaveJobs(null, "one", "other");
        // Here the job is queued by its id, while BackupAsync passes a name. The reply names the
        // queued job.
        Assert.Contains("one", (await _client.QueueBackupAsync(jobs[0].Id))!.Message);
        await _agent.WaitIdleAsync();
        var runs = await _client.GetRunsAsync(200);
        Assert.Contains(runs, run => run.JobName == "one");
        Assert.DoesNotContain(runs, run => run.JobName == "other");
        // An unknown job still gets a reply with a non-empty message rather than an exception.
        Assert.False(string.IsNullOrEmpty((await _client.QueueBackupAsync("no-such-job"))!.Message));
    }

    [Fact]
    public async Task Runs_TellWhichRunCanBeRestored()
    {
        // The broken job's backup fails, so its run must not be offered for restore.
        SaveJobs(null, "listed", "broken-listed");
        await _client.QueueBackupAsync();
        await _agent.WaitIdleAsync();
        var runs = await _client.GetRunsAsync(200);
        var good = runs.First(run => run.JobName == "listed");
        Assert.True(good.Restorable);
        Assert.False(string.IsNullOrEmpty(good.FileName));
        var broken = runs.First(run => run.JobName == "broken-listed");
        Assert.Equal("Failed", broken.Status);
        Assert.False(broken.Restorable);
    }

    [Fact]
    public async Task RestoreRun_IsPolledToSuccess_AndARefusalCarriesItsReason()
    {
        SaveJobs(null, "restore");
        var run = await BackupAsync("restore");
        var target = _agent.Folder("restore-target");
        var done = await RestoreAsync(run.Id, target);
        Assert.Equal("Success", done.Status);
        // The source held one file, so one file is restored. AllDirectories is used because the
        // restored file may sit in a subfolder of the target.
        Assert.Equal(1, done.FilesRestored);
        Assert.Equal("alpha restore", File.ReadAllText(Directory.GetFiles(target, "a.txt", SearchOption.AllDirectories).Single()));

        var (operationId, message) = await _client.StartRestoreAsync("no-such-run", target, null);
        Assert.Null(operationId);
        Assert.False(string.IsNullOrEmpty(message));
        // An operation id the agent does not know yields null rather than an error.
        Assert.Null(await _client.GetRestoreStatusAsync("no-such-operation"));
    }

    [Fact]
    public async Task CleanupPreviewAndRun_DeleteTheExpiredCopy()
    {
        var job = SaveJobs(null, "cleanup")[0];
        var older = await BackupAsync("cleanup");
        // Changing the content makes the survivor identifiable: after cleanup, the only remaining
        // copy must read "alpha 2".
        File.WriteAllText(Path.Combine(job.SourcePath, "a.txt"), "alpha 2");
        var newest = await BackupAsync("cleanup");
        // Both runs are aged past the 30-day retention, 41 and 40 days. Only the older copy is
        // counted for deletion, and at least one latest copy is reported as protected.
        AgentHost.AgeRuns(AgentPaths.DatabaseFile, 41, older.Id);
        AgentHost.AgeRuns(AgentPaths.DatabaseFile, 40, newest.Id);

        // A retention of 0 days is rejected, and the client surfaces the refusal as an
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => _client.PreviewCleanupAsync(0));
        var preview = await _client.PreviewCleanupAsync(30);
        Assert.Equal(30, preview!.RetentionDays);
        Assert.Equal(1, preview.LocalFileCount);
        Assert.True(preview.LocalBytes > 0);
        Assert.True(preview.ProtectedLatestCount >= 1);
        var result = await _client.RunCleanupAsync(30);
        Assert.Equal(1, result!.LocalDeletedCount);
        // Cleanup frees exactly the bytes the preview promised.
        Assert.Equal(preview.LocalBytes, result.LocalBytesFreed);
        Assert.True(result.HistoryUpdated);
        Assert.Equal("alpha 2", File.ReadAllText(Directory.GetFiles(job.LocalPath, "*", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public async Task Activation_IsRefusedWithItsStateAndMessage_AndTheTrialStays()
    {
        var refused = await _client.ActivateLicenseAsync("not a licence");
        Assert.Equal("Invalid", refused!.State);
        Assert.False(string.IsNullOrEmpty(refused.Message));
        var license = await _client.GetLicenseAsync();
        Assert.Equal("Trial", license!.State);
        // The agent runs on this machine, so the licence's machine id must match the one computed
        // locally.
        Assert.Equal(MachineIdentity.GetMachineId(), license.MachineId);
        Assert.True(license.DaysLeft > 0);
    }

    [Fact]
    public async Task FtpTest_ReportsTheAgentsErrorWhenNothingListens()
    {
        // FreePort returns a port with nothing listening, so the connection fails and the agent
        // reports the error in the result.
        var result = await _client.TestFtpAsync(new
        {
            Host = "127.0.0.1", Port = AgentHost.FreePort(), Username = "backup", Password = "secret", RemotePath = "/", EncryptionMode = "None", AcceptAnyCertificate = false
        });
        Assert.False(result!.Ok);
        Assert.False(string.IsNullOrEmpty(result.Error));
    }

    [Fact]
    public async Task SqlDatabases_ReportsTheAgentsErrorWhenNothingListens()
    {
        // Connect Timeout=3 keeps the refused SQL connection attempt short.
        var result = await _client.GetSqlDatabasesAsync($"Server=127.0.0.1,{AgentHost.FreePort()};User Id=sa;Password=secret;Connect Timeout=3");
        Assert.False(result!.Ok);
        Assert.Empty(result.Databases);
        Assert.False(string.IsNullOrEmpty(result.Error));
    }

    [Fact]
    public async Task SavedSecrets_AreReadByTheAgent()
    {
        // With the settings file deleted, Load must return a document with no jobs.
        File.Delete(AgentPaths.SettingsFile);
        Assert.Empty(_settings.Load().Jobs);
        var job = SaveJobs(document =>
        {
            document.Encryption.Enabled = true;
            document.Encryption.PasswordEncrypted = _settings.Protect("correct horse");
        }, "secret")[0];
        // Round trip: the password saved in protected form must unprotect to the original text
        // after reloading.
        Assert.Equal("correct horse", _settings.Unprotect(_settings.Load().Encryption.PasswordEncrypted));

        // The agent encrypts with the stored password, and restores with it when none is typed.
        var run = await BackupAsync("secret");
        // The single backup file ends in ".enc", showing the agent encrypted with the stored
        // password.
        Assert.EndsWith(".enc", Directory.GetFiles(job.LocalPath, "*", SearchOption.AllDirectories).Single());
        var target = _agent.Folder("secret-target");
        Assert.Equal("Success", (await RestoreAsync(run.Id, target)).Status);
        Assert.Equal("alpha secret", File.ReadAllText(Directory.GetFiles(target, "a.txt", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public async Task LicenceRequest_IsRefusedByTheService()
    {
        await using var service = await LicenseRequestService.StartAsync();
        // The client reads the request URL from this variable, so it is set before the client
        // sends; the variable stays set for the rest of the process.
        Environment.SetEnvironmentVariable("BACKUPAI_LICENSE_REQUEST_URL", service.Url);
        var result = await new LicenseRequestClient(null).SendAsync("Sara", "09120000000", "Example Co", "pro", "", MachineIdentity.GetMachineId());
        // The service's refusal comes back as Ok false with a message rather than as an exception.
        Assert.False(result.Ok);
        Assert.False(string.IsNullOrEmpty(result.Message));
    }
}
