using BackupAgent.Core.Interfaces;

namespace BackupAgent.Services.Sources;

public sealed class SqlServerBackupSource
{
    public SqlServerBackupSource(ILoggerService logger)
    {
    }

    /// <summary>Each job's dumps go to its own folder under the data directory's SqlStaging.</summary>
    public static string DefaultStagingPath(string jobId)
        => Path.Combine(AgentPaths.SqlStagingRoot, RuntimeSettingsProvider.SafeFolderName(jobId, "default"));

    public Task<IReadOnlyList<string>> ListDatabasesAsync(string connectionString, CancellationToken cancellationToken) => throw new NotSupportedException("SQL Server sources are written in issue #7.");

    public Task<IReadOnlyList<string>> DumpAsync(string connectionString, List<string> databases, string stagingPath, CancellationToken cancellationToken) => throw new NotSupportedException("SQL Server sources are written in issue #7.");
}
