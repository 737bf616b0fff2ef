using BackupAgent.Services.Restore;

namespace BackupAgent.Tests;

/// <summary>
/// The window's restore from a folder of local copies, on a clock away from UTC. The time zone is
/// the whole test process's, so this collection runs alone.
/// </summary>
[CollectionDefinition(nameof(RestoreFolderTests), DisableParallelization = true)]
public class RestoreFolderCollection;

[Collection(nameof(RestoreFolderTests))]
public class RestoreFolderTests
{
    [Fact]
    public async Task RestoreFolder_KeepsTheNewestCopy_OfNamedAndUnnamedCopies()
    {
        var timeZone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tehran");
        TimeZoneInfo.ClearCachedData();
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A copy named at 10:00 local time, as the local destination names it, and a later
            // unnamed one written at 11:00 local (07:30 UTC).
            var folder = Directory.CreateDirectory(Path.Combine(root, "copies")).FullName;
            var named = DateTime.Today.AddHours(10);
            File.WriteAllText(Path.Combine(folder, $"a_{named:yyyy-MM-dd_HH-mm-ss}.txt"), "older");
            var unnamed = Path.Combine(folder, "a.txt");
            File.WriteAllText(unnamed, "newer");
            File.SetLastWriteTime(unnamed, named.AddHours(1));

            var target = Path.Combine(root, "restored");
            await RestoreEngine.RestoreFolderAsync(folder, target, null, new RestoreProgress(), CancellationToken.None);
            Assert.Equal("newer", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Single(Directory.GetFiles(target));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", timeZone);
            TimeZoneInfo.ClearCachedData();
            Directory.Delete(root, true);
        }
    }
}
