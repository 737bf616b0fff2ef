/*
 * Tests three pieces on their own. RetentionPlanner is checked for the runs it expires by age and
 * under a daily, weekly and monthly policy. SourceWalker with ExcludeMatcher is run over a small
 * temporary tree. BackupEncryption is checked for a chunked round trip and for refusing a wrong
 * password or a cut file. Each test builds its data in memory or in a temporary folder that is
 * deleted in finally.
 */
using BackupAgent.Core.Models;
using BackupAgent.Data;
using BackupAgent.Services.Retention;
using BackupAgent.Services.Security;
using BackupAgent.Services.Sources;

namespace BackupAgent.Tests;

/// <summary>The rules the local jobs rest on: retention, source scanning and file encryption.</summary>
public class RulesTests
{
    /// <summary>
    /// Start and finish are set to the same time; the status defaults to Success and the run is not
    /// pruned.
    /// </summary>
    private static RunInfo Run(string id, string job, DateTime startedUtc, string status = "Success", bool pruned = false)
        => new(id, job, startedUtc, startedUtc, status, pruned);

    [Fact]
    public void Retention_AgeSparesEachJobsNewestLiveSuccess_AndPolicyKeepsNewestPerPeriod()
    {
        var old = DateTime.UtcNow.AddDays(-100);
        var runs = new[]
        {
            Run("a1", "a", old), Run("a2", "a", old.AddDays(1), "PartialSuccess"), Run("a3", "a", old.AddDays(2), "Failed"),
            Run("b1", "b", old), Run("b2", "b", old.AddDays(1), pruned: true), Run("c1", "c", DateTime.UtcNow)
        };
        // With a cutoff 30 days back, job a keeps a2, its newest live PartialSuccess, so a1 and a3
        // expire. Job b keeps b1, because b2 is already pruned. c1 is newer than the cutoff.
        Assert.Equal(new[] { "a1", "a3" }, RetentionPlanner.ExpiredByAge(runs, DateTime.UtcNow.AddDays(-30)).Order());

        // Runs at local noon, newest on Wednesday 18 March 2026: 2 days, 2 ISO weeks and 2 months.
        var noon = new DateTime(2026, 3, 18, 12, 0, 0, DateTimeKind.Local);
        // Forty runs, d0 to d39, one per day back from local noon, stored in UTC.
        var daily = Enumerable.Range(0, 40).Select(day => Run("d" + day, "d", noon.AddDays(-day).ToUniversalTime())).ToList();
        // A Failed run an hour after d0 is the newest, yet it is never kept.
        daily.Add(Run("failed", "d", noon.AddHours(1).ToUniversalTime(), "Failed"));
        // Daily keeps d0 and d1. d0 already covers the current week and March, so weekly adds d3
        // and monthly adds d18: four runs in all.
        var keep = RetentionPlanner.SelectRunsToKeep(daily, new RetentionPolicyDefinition { Enabled = true, KeepDaily = 2, KeepWeekly = 2, KeepMonthly = 2 });
        // d3 is Sunday 15 March, the last of the previous week; d18 is 28 February.
        Assert.Equal(new[] { "d0", "d1", "d18", "d3" }, keep.Order());
        // ExpiredRuns is the rest: 41 runs minus 4 kept leaves 37, the failed run among them.
        Assert.Equal(daily.Count - 4, RetentionPlanner.ExpiredRuns(daily, keep).Count);
        Assert.Contains("failed", RetentionPlanner.ExpiredRuns(daily, keep));
    }

    [Fact]
    public void SourceWalker_ExcludesByNameAndPath_InStableOrderWithForwardSlashes()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            foreach (var file in new[] { "b.txt", "A.TMP", "node_modules/x.js", "logs/2024/app.log", "logs/keep.txt", "docs/z.md", "docs/a.md" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
                File.WriteAllText(Path.Combine(root, file), file);
            }

            // " node_modules " still matches after trimming, "*.tmp" catches A.TMP, "**" spans
            // logs/2024, and the blank pattern excludes nothing. That makes 3 exclusions.
            var scan = SourceWalker.Scan(root, new ExcludeMatcher(new List<string> { "*.tmp", " node_modules ", "logs/**/*.log", "" }), CancellationToken.None);
            // The paths use forward slashes and come in ordinal order, so docs/a.md precedes
            // docs/z.md even though z was written first.
            Assert.Equal(new[] { "b.txt", "docs/a.md", "docs/z.md", "logs/keep.txt" }, scan.Files.Select(file => file.RelativePath));
            Assert.Equal(3, scan.ExcludedCount);
            Assert.Empty(scan.Warnings);
            // Length is the byte size: the file holds its own name, "b.txt", 5 bytes.
            Assert.Equal(5, scan.Files.Single(file => file.RelativePath == "b.txt").Length);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task Encryption_RoundTripsChunks_AndRefusesWrongPasswordOrCutFile()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var plain = Path.Combine(root, "plain.bin");
            // 3 MiB plus 17 bytes, filled from a fixed seed so every run encrypts the same data.
            var data = new byte[(3 * 1024 * 1024) + 17];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(plain, data);
            var encrypted = Path.Combine(root, "plain.bin.enc");
            // A non-ASCII password is used for encrypting and decrypting.
            await BackupEncryption.EncryptFileAsync(plain, encrypted, "pässword", CancellationToken.None);
            Assert.True(BackupEncryption.IsEncryptedFile(encrypted));
            Assert.False(BackupEncryption.IsEncryptedFile(plain));

            await BackupEncryption.DecryptFileAsync(encrypted, Path.Combine(root, "out"), "pässword", CancellationToken.None);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(root, "out")));

            await Assert.ThrowsAsync<InvalidDataException>(() => BackupEncryption.DecryptFileAsync(encrypted, Path.Combine(root, "wrong"), "password", CancellationToken.None));
            // A wrong password throws InvalidDataException and leaves no output file behind.
            Assert.False(File.Exists(Path.Combine(root, "wrong")));

            // Dropping the last chunk leaves whole chunks, but the new last one was not sealed as last.
            var cut = Path.Combine(root, "cut.enc");
            // 37 bytes are cut from the end, which the test takes as exactly the last chunk.
            File.WriteAllBytes(cut, File.ReadAllBytes(encrypted)[..^(17 + 16 + 4)]);
            await Assert.ThrowsAsync<InvalidDataException>(() => BackupEncryption.DecryptFileAsync(cut, Path.Combine(root, "cut"), "pässword", CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(root, "cut")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
