/*
 * Copies the launcher and a UI executable from the test output into a fresh install folder with an
 * empty Runtime folder. It runs the launcher under mono from another working directory, then reads
 * started.txt from the install folder and expects exactly the bundled runtime path and the install
 * folder.
 */
using System.Diagnostics;

namespace BackupAgent.Tests;

/// <summary>The launcher (BackupAiLauncher), run under Mono from its own Main, as a user starts it.</summary>
public class LauncherTests
{
    [Fact]
    public async Task Launch_BothPiecesPresent_StartsTheWindowWithBundledRuntime()
    {
        // A GUID-named folder keeps concurrent runs apart; the finally block removes it.
        var install = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bai-tests", Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "BackupAiLauncher.exe"), Path.Combine(install, "BackupAiLauncher.exe"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "LauncherData", "BackupAgent.UI.exe"), Path.Combine(install, "BackupAgent.UI.exe"));
            var runtime = Directory.CreateDirectory(Path.Combine(install, "Runtime")).FullName;

            // Started from elsewhere, so the window's working directory can only come from the launcher.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(install, "BackupAiLauncher.exe")}\"") { WorkingDirectory = Path.GetTempPath() };
            // DOTNET_ROOT is removed from the child's environment, so the value recorded can only
            // be the one the launcher sets.
            start.Environment.Remove("DOTNET_ROOT");
            using var launcher = Process.Start(start)!;
            // The launcher itself must exit with 0 within 60 seconds. The window it starts may
            // finish later, hence the polling below.
            Assert.True(launcher.WaitForExit(60_000));
            Assert.Equal(0, launcher.ExitCode);

            var record = Path.Combine(install, "started.txt");
            // Up to 100 polls of 100 ms, about 10 seconds, for the record to appear.
            for (var attempt = 0; attempt < 100 && !File.Exists(record); attempt++) await Task.Delay(100);
            Assert.Equal(new[] { $"DOTNET_ROOT={runtime}", $"PWD={install}" }, File.ReadAllLines(record));
        }
        finally
        {
            Directory.Delete(install, true);
        }
    }
}
