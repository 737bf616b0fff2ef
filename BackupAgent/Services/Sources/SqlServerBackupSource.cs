using System.Data;
using System.Globalization;
using BackupAgent.Core.Interfaces;
using Microsoft.Data.SqlClient;

namespace BackupAgent.Services.Sources;

/// <summary>
/// Has SQL Server write a full backup of each chosen database into a staging folder, which the job
/// then backs up like any other folder. The server writes the .bak files itself, so the staging
/// folder must be a path the SQL Server service can reach and write to.
/// </summary>
public sealed class SqlServerBackupSource
{
    private readonly ILoggerService _logger;

    public SqlServerBackupSource(ILoggerService logger)
    {
        _logger = logger;
    }

    /// <summary>Each job's dumps go to its own folder under the data directory's SqlStaging.</summary>
    public static string DefaultStagingPath(string jobId)
        => Path.Combine(AgentPaths.SqlStagingRoot, RuntimeSettingsProvider.SafeFolderName(jobId, "default"));

    /// <summary>
    /// The online user databases by name. The system databases (ids 1 to 4) are left out, as a job
    /// is meant to back up the user's own data.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListDatabasesAsync(string connectionString, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name", connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var names = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    /// <summary>
    /// Backs each database up to "name_yyyy-MM-dd_HH-mm-ss.bak" in the staging folder (with "_2",
    /// "_3"... when that name is taken) and returns the paths. If one fails, the dumps made so far
    /// are deleted, because the caller only learns the paths from a successful return.
    /// </summary>
    public async Task<IReadOnlyList<string>> DumpAsync(string connectionString, List<string> databases, string stagingPath, CancellationToken cancellationToken)
    {
        if (databases.Count == 0)
        {
            throw new InvalidOperationException("No SQL Server database is selected for this job.");
        }

        Directory.CreateDirectory(stagingPath);
        var dumps = new List<string>();
        try
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);
            foreach (var database in databases)
            {
                var path = NextDumpPath(stagingPath, database);
                _logger.Info($"Backing up SQL Server database '{database}' to {path}.");
                // A backup may take far longer than the default 30-second command timeout; the
                // job's cancellation still stops it.
                await using var command = new SqlCommand("BACKUP DATABASE @db TO DISK = @path", connection) { CommandTimeout = 0 };
                command.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = database;
                command.Parameters.Add("@path", SqlDbType.NVarChar, 4000).Value = path;
                // Recorded before the backup runs, so a partly written file is deleted too.
                dumps.Add(path);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            return dumps;
        }
        catch
        {
            foreach (var dump in dumps)
            {
                try { File.Delete(dump); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            throw;
        }
    }

    /// <summary>
    /// The stamp is formatted with the invariant culture so a Persian calendar setting cannot change
    /// the digits or the year in the name.
    /// </summary>
    private static string NextDumpPath(string stagingPath, string database)
    {
        var stem = Path.Combine(stagingPath, RuntimeSettingsProvider.SafeFolderName(database, "db") + "_" +
            DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture));
        var path = stem + ".bak";
        for (var counter = 2; File.Exists(path); counter++)
        {
            path = $"{stem}_{counter}.bak";
        }

        return path;
    }
}
