/*
 * Works out where the agent keeps its files and which loopback URL its API binds to. Two
 * environment variables drive this, each with a fixed fallback. DataDirectory is computed once,
 * when the type is first used, and every file-path property joins it with a fixed file name.
 */
namespace BackupAgent;

public static class AgentPaths
{
    public static string DataDirectory { get; } = ResolveDataDirectory();

    /// <summary>
    /// True whenever BACKUPAI_DATA_DIR is set to a non-empty value, which is the same test
    /// ResolveDataDirectory uses to pick the directory.
    /// </summary>
    public static bool IsDevelopmentInstance =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BACKUPAI_DATA_DIR"));

    public static string ApiUrl => "http://127.0.0.1:" + ResolveApiPort();

    public static string SettingsFile => Path.Combine(DataDirectory, "appsettings.json");

    public static string LicenseFile => Path.Combine(DataDirectory, "license.lic");

    public static string TrialFile => Path.Combine(DataDirectory, "trial.dat");

    public static string DatabaseFile => Path.Combine(DataDirectory, "backup.db");

    public static string LegacyHistoryFile => Path.Combine(DataDirectory, "backup-history.json");

    public static string LegacySchedulerStateFile => Path.Combine(DataDirectory, "scheduler-state.json");

    public static string SqlStagingRoot => Path.Combine(DataDirectory, "SqlStaging");

    private static string ResolveDataDirectory()
    {
        string? configuredDataDirectory = Environment.GetEnvironmentVariable("BACKUPAI_DATA_DIR");

        if (!string.IsNullOrEmpty(configuredDataDirectory))
        {
            return configuredDataDirectory;
        }

        // Fallback when the variable is unset or empty: a BackupAI folder under the machine-wide
        // application data folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BackupAI");
    }

    private static int ResolveApiPort()
    {
        return int.TryParse(Environment.GetEnvironmentVariable("BACKUPAI_API_PORT"), out int port) ? port : 5180;
    }
}
