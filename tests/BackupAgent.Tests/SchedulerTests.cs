/*
 * Drives a started agent's scheduler from outside, with no clock of its own: settings go to disk,
 * the scheduler's per-job state rows in the agent's database are edited to pull due and retry
 * times into the past, and /api/runs is polled until a run with the wanted trigger appears. The
 * first test follows a due run, a failing run, its retry and the status page. The second checks
 * that startup runs enabled jobs and skips a disabled one. Both helpers poll rather than wait on
 * events, and each one ends in a TimeoutException if it finds nothing.
 */
using System.Text.Json;
using BackupAgent.Data;

namespace BackupAgent.Tests;

/// <summary>The hosted scheduler as the started agent runs it.</summary>
public class SchedulerTests
{
    /// <summary>
    /// The Name repeats the id, and Telegram is off, so each run only copies the source into
    /// LocalPath; the schedule flag is what the startup test varies.
    /// </summary>
    private static object Job(string id, string source, string local, bool enabled = true, bool scheduled = true) => new
    {
        Id = id, Name = id, Enabled = enabled, SourcePath = source, SendToTelegram = false, SendToLocal = true, LocalPath = local,
        Schedule = new { Enabled = scheduled, Mode = "Daily", Time = "03:00" }
    };

    /// <summary>Waits for the scheduler's state row, then changes it as a passing clock would.</summary>
    private static async Task<JobState> EditStateAsync(BackupDatabase database, string jobId, Action<JobState> edit)
    {
        // The row may not exist yet right after settings are written, so this polls up to 100
        // times 200 ms apart, about 20 seconds, before giving up.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (database.GetJobState(jobId) is { } state)
            {
                edit(state);
                // Without this save the edit stays in the local object and the scheduler's row
                // keeps its old times.
                database.SaveJobState(state);
                return state;
            }

            await Task.Delay(200);
        }

        throw new TimeoutException("The scheduler wrote no state for " + jobId);
    }

    private static async Task<JsonElement> WaitForRunAsync(AgentHost agent, string jobId, string trigger)
    {
        // Up to 150 polls 200 ms apart, about 30 seconds; a run must match both jobId and trigger,
        // so an earlier run of the same job under another trigger is passed over.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            var run = (await agent.GetJsonAsync("/api/runs")).EnumerateArray()
                .FirstOrDefault(item => item.GetProperty("jobId").GetString() == jobId && item.GetProperty("trigger").GetString() == trigger);
            // When nothing matches, FirstOrDefault yields default(JsonElement), whose ValueKind is
            // Undefined, so only a found run reaches this return.
            if (run.ValueKind == JsonValueKind.Object) return run;
            await Task.Delay(200);
        }

        // The agent's captured output goes into the message so a timeout shows what the agent
        // logged.
        throw new TimeoutException($"No {trigger} run of {jobId}:\n{agent.Output}");
    }

    [Fact]
    public async Task DueJob_RunsScheduled_FailedRunIsRetried_StatusShowsNextRun()
    {
        using var agent = await AgentHost.StartAsync();
        var source = agent.Folder("source");
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        // This folder is not created yet, so the flaky job's first run fails; it is created later
        // so that the retry succeeds.
        var flaky = Path.Combine(agent.Root, "flaky");
        agent.WriteSettings(new { Jobs = new[] { Job("due", source, agent.Folder("local")), Job("flaky", flaky, agent.Folder("local2")) } });
        var database = new BackupDatabase(Path.Combine(agent.DataDirectory, "backup.db"));
        foreach (var job in new[] { "due", "flaky" })
        {
            // A NextDueUtc one minute in the past makes both jobs due now instead of at 03:00.
            await EditStateAsync(database, job, state => state.NextDueUtc = DateTime.UtcNow.AddMinutes(-1));
        }

        Assert.Equal("Success", (await WaitForRunAsync(agent, "due", "Scheduled")).GetProperty("status").GetString());
        Assert.Equal("Failed", (await WaitForRunAsync(agent, "flaky", "Scheduled")).GetProperty("status").GetString());
        // Waiting for idle lets the failed run finish recording its retry before the state row is
        // read.
        await agent.WaitIdleAsync();
        var retry = database.GetJobState("flaky")!;
        Assert.Equal(1, retry.RetryCount);
        // The retry is expected about 15 minutes after the failure; the 14 to 16 minute window
        // absorbs the time the test itself took.
        Assert.InRange(retry.RetryAtUtc!.Value, DateTime.UtcNow.AddMinutes(14), DateTime.UtcNow.AddMinutes(16));

        Directory.CreateDirectory(flaky);
        File.WriteAllText(Path.Combine(flaky, "b.txt"), "beta");
        // Moving RetryAtUtc into the past fires the retry now, and that run carries the Retry
        // trigger instead of Scheduled.
        await EditStateAsync(database, "flaky", state => state.RetryAtUtc = DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal("Success", (await WaitForRunAsync(agent, "flaky", "Retry")).GetProperty("status").GetString());
        await agent.WaitIdleAsync();

        var status = await agent.GetJsonAsync("/api/status");
        Assert.Equal("Running", status.GetProperty("status").GetString());
        // After the due run and the retry, every job must show a next run later than the current
        // local time.
        Assert.All(status.GetProperty("jobs").EnumerateArray(), job => Assert.True(job.GetProperty("nextRun").GetDateTime() > DateTime.Now));
        // A successful retry clears the pending retry time.
        Assert.Null(database.GetJobState("flaky")!.RetryAtUtc);
    }

    [Fact]
    public async Task RunOnStartup_QueuesEveryEnabledJob()
    {
        // A fresh GUID folder under the temp path keeps this test's files apart from other runs.
        var root = Path.Combine(Path.GetTempPath(), "bai-tests", Guid.NewGuid().ToString("N"));
        var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        try
        {
            // The settings go to StartAsync so that they are in place when the agent starts, which
            // is when RunImmediatelyOnStartup acts.
            using var agent = await AgentHost.StartAsync(new
            {
                Schedule = new { RunImmediatelyOnStartup = true },
                Jobs = new[]
                {
                    Job("on", source, Path.Combine(root, "on")),
                    Job("disabled", source, Path.Combine(root, "disabled"), enabled: false),
                    Job("manual", source, Path.Combine(root, "manual"), scheduled: false)
                }
            });
            Assert.Equal("Success", (await WaitForRunAsync(agent, "on", "Startup")).GetProperty("status").GetString());
            // The manual job has its schedule off but still runs at startup, so the startup run
            // depends on the job being enabled, not on its schedule.
            Assert.Equal("Success", (await WaitForRunAsync(agent, "manual", "Startup")).GetProperty("status").GetString());
            await agent.WaitIdleAsync();
            // Exactly two runs: the disabled job made none, and its local folder was never
            // created.
            Assert.Equal(2, (await agent.GetJsonAsync("/api/runs")).GetArrayLength());
            Assert.False(Directory.Exists(Path.Combine(root, "disabled")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
