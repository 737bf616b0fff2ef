/*
 * Each test starts its own agent through AgentHost, writes settings whose jobs point into the
 * host's temporary root, then drives backups, restores, licensing or cleanup over HTTP and checks
 * both the JSON answers and the files on disk. Job builds a job that copies only to a local
 * folder, with Telegram off. Cleanup is tested by ageing runs directly in the agent's database
 * rather than waiting.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using BackupAgent.Core.Licensing;

namespace BackupAgent.Tests;

/// <summary>The agent's local jobs, driven through its HTTP API as a started process.</summary>
public class AgentTests
{
    private static object Job(string id, string source, string local, params string[] exclude) => new
    {
        Id = id, Name = id, SourcePath = source, ExcludePatterns = exclude, SendToTelegram = false, SendToLocal = true, LocalPath = local
    };

    [Fact]
    public async Task Start_AnswersRootAndRefusesApiWithoutKey()
    {
        using var agent = await AgentHost.StartAsync();
        using var anonymous = new HttpClient { BaseAddress = agent.Client.BaseAddress };
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("/")).StatusCode);
        // The API refuses a client without the key, while the host's own client, which carries it,
        // gets through.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await agent.Client.GetAsync("/api/status")).StatusCode);
        Assert.Contains("Started; the local API is listening.", File.ReadAllText(Path.Combine(agent.DataDirectory, "startup.log")));
    }

    [Fact]
    public async Task License_TrialRuns_AndNoLicenceMadeHereIsAccepted()
    {
        using var agent = await AgentHost.StartAsync();
        var license = (await agent.GetJsonAsync("/api/status")).GetProperty("license");
        // A fresh data directory has no licence, so the agent reports Trial, with backups allowed
        // and bots not.
        Assert.Equal("Trial", license.GetProperty("state").GetString());
        Assert.True(license.GetProperty("allowsBackup").GetBoolean());
        Assert.False(license.GetProperty("botsAllowed").GetBoolean());
        // The agent and the test run on the same machine, so the machine id the agent reports must
        // equal the one computed here.
        Assert.Equal(MachineIdentity.GetMachineId(), (await agent.GetJsonAsync("/api/license")).GetProperty("machineId").GetString());

        // Well-formed and signed, for this machine, but not by the issuer.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = LicenseFormat.Encode(new LicensePayload { LicenseId = "L1", MachineId = MachineIdentity.GetMachineId(), IssuedAtUtc = DateTime.UtcNow }, key);
        // Both a text that is no licence at all and the forged one must get 400 with state
        // Invalid.
        foreach (var text in new[] { "not a licence", forged })
        {
            var (status, body) = await agent.PostJsonAsync("/api/license", new { text });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("Invalid", body.GetProperty("state").GetString());
        }

        // A refused licence is not saved, and the state stays Trial.
        Assert.False(File.Exists(Path.Combine(agent.DataDirectory, "license.lic")));
        Assert.Equal("Trial", (await agent.GetJsonAsync("/api/license")).GetProperty("state").GetString());
    }

    [Fact]
    public async Task Backup_FolderFileAndFailures_ToLocal_SecondRunReusesCopies()
    {
        using var agent = await AgentHost.StartAsync();
        var source = agent.MakeSource();
        var local = agent.Folder("local");
        // Four jobs: a folder with *.tmp excluded, a single file, a source that does not exist and
        // an empty source path.
        agent.WriteSettings(new
        {
            Jobs = new[]
            {
                Job("folder", source, Path.Combine(local, "folder"), "*.tmp"),
                Job("file", Path.Combine(source, "a.txt"), Path.Combine(local, "file")),
                Job("missing", Path.Combine(source, "nothing-here"), Path.Combine(local, "missing")),
                Job("empty", "", Path.Combine(local, "empty"))
            }
        });

        var runs = await agent.BackupAsync();
        // Two artifacts for the folder job: a.txt and sub/b.txt, with skip.tmp left out.
        Assert.Equal(2, AgentHost.RunOf(runs, "folder").GetProperty("localArtifacts").GetInt32());
        Assert.Equal("Success", AgentHost.RunOf(runs, "file").GetProperty("status").GetString());
        Assert.Equal("Failed", AgentHost.RunOf(runs, "missing").GetProperty("status").GetString());
        Assert.Contains("not found", AgentHost.RunOf(runs, "missing").GetProperty("error").GetString());
        Assert.Equal("Backup path is not configured.", AgentHost.RunOf(runs, "empty").GetProperty("error").GetString());
        var stored = Directory.GetFiles(local, "*", SearchOption.AllDirectories);
        // Three stored files: two from the folder job and one from the file job; the two failed
        // jobs store none.
        Assert.Equal(3, stored.Length);
        Assert.DoesNotContain(stored, path => path.Contains("skip"));
        Assert.Single(Directory.GetFiles(Path.Combine(local, "folder", "sub")));

        runs = await agent.BackupAsync("folder");
        // Only the 202 that BackupAsync asserts is checked for this call; the file count after it
        // must still be 3.
        await agent.BackupAsync("2");
        Assert.Equal(2, AgentHost.RunOf(runs, "folder").GetProperty("localArtifacts").GetInt32());
        // With sources unchanged, the repeated folder run still reports 2 artifacts yet adds no
        // file, so the total stays 3.
        Assert.Equal(3, Directory.GetFiles(local, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public async Task Restore_EncryptedRun_GivesBackFiles_AndRefusesNonEmptyTarget()
    {
        using var agent = await AgentHost.StartAsync();
        var source = agent.MakeSource();
        var local = agent.Folder("local");
        agent.WriteSettings(new
        {
            Encryption = new { Enabled = true, PasswordEncrypted = agent.Protect("secret-password") },
            Jobs = new[] { Job("folder", source, local, "*.tmp"), Job("file", Path.Combine(source, "a.txt"), Path.Combine(local, "file")) }
        });
        var runs = await agent.BackupAsync();
        Assert.All(runs, run => Assert.True(run.GetProperty("encrypted").GetBoolean()));
        Assert.All(Directory.GetFiles(local, "*", SearchOption.AllDirectories), path => Assert.EndsWith(".enc", path));

        var target = Path.Combine(agent.Root, "restored");
        // No password is passed, yet the restore must succeed and give back the original contents.
        var operation = await agent.RestoreAsync(AgentHost.RunOf(runs, "folder").GetProperty("id").GetString()!, target);
        Assert.Equal("Success", operation.GetProperty("status").GetString());
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        // skip.tmp was never backed up, so it must not come back.
        Assert.False(File.Exists(Path.Combine(target, "skip.tmp")));

        var single = Path.Combine(agent.Root, "single");
        Assert.Equal("Success", (await agent.RestoreAsync(AgentHost.RunOf(runs, "file").GetProperty("id").GetString()!, single)).GetProperty("status").GetString());
        // The single-file run restores into the target folder under the file's own name.
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(single, "a.txt")));

        // target now holds the restored files, so restoring into it again is refused.
        var (status, body) = await agent.PostJsonAsync("/api/restore", new { runId = AgentHost.RunOf(runs, "folder").GetProperty("id").GetString(), targetDirectory = target });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("empty", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Cleanup_DeletesExpiredCopies_KeepsNewest_AndJobRetentionPrunes()
    {
        using var agent = await AgentHost.StartAsync();
        var source = agent.MakeSource();
        var file = Path.Combine(source, "a.txt");
        var local = agent.Folder("local");
        agent.WriteSettings(new { Backup = new { LocalPath = local }, Jobs = new[] { Job("file", file, Path.Combine(local, "file")) } });
        await agent.BackupAsync();
        // Changing the file makes the second run store a new copy, so two files exist.
        File.WriteAllText(file, "alpha 2");
        var runs = await agent.BackupAsync();
        Assert.Equal(2, Directory.GetFiles(local, "*", SearchOption.AllDirectories).Length);

        // Both runs are made 40 days old: only the older one expires, the newest success stays.
        var database = Path.Combine(agent.DataDirectory, "backup.db");
        AgentHost.AgeRuns(database, 40);
        // runs[0] is the newer run: every run goes to 40 days, then it alone to 39, so both are
        // past 30 days but keep their order.
        AgentHost.AgeRuns(database, 39, runs[0].GetProperty("id").GetString());

        // A retention of 0 days is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.Client.GetAsync("/api/cleanup/preview?retentionDays=0")).StatusCode);
        var preview = await agent.GetJsonAsync("/api/cleanup/preview?retentionDays=30");
        // Both runs are expired, but the newest successful one is protected, leaving one file to
        // delete and one kept.
        Assert.Equal(1, preview.GetProperty("localFileCount").GetInt32());
        Assert.Equal(1, preview.GetProperty("protectedLatestCount").GetInt32());
        var (status, result) = await agent.PostJsonAsync("/api/cleanup/run", new { retentionDays = 30 });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(1, result.GetProperty("localDeletedCount").GetInt32());
        var left = Assert.Single(Directory.GetFiles(local, "*", SearchOption.AllDirectories));
        Assert.Equal("alpha 2", File.ReadAllText(left));
        // The expired run stays in the run list, marked pruned rather than removed.
        Assert.True((await agent.GetJsonAsync("/api/runs")).EnumerateArray().Single(run => run.GetProperty("id").GetString() == runs[1].GetProperty("id").GetString()).GetProperty("pruned").GetBoolean());

        // A job with its own retention keeps only the newest run of today after its next run.
        agent.WriteSettings(new
        {
            Backup = new { LocalPath = local },
            Jobs = new[] { new { Id = "file", Name = "file", SourcePath = file, SendToTelegram = false, SendToLocal = true, LocalPath = Path.Combine(local, "file"), Retention = new { Enabled = true, KeepDaily = 1, KeepWeekly = 0, KeepMonthly = 0 } } }
        });
        File.WriteAllText(file, "alpha 3");
        // The copy left over is 39 days old; with KeepDaily 1 and no weekly or monthly copies,
        // only the run made now is kept.
        await agent.BackupAsync();
        left = Assert.Single(Directory.GetFiles(local, "*", SearchOption.AllDirectories));
        Assert.Equal("alpha 3", File.ReadAllText(left));
    }
}
