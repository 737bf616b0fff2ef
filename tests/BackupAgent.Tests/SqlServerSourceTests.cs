/*
 * Exercises SQL Server backups against TdsStandInServer, which the tests treat as serving each
 * file in a folder as a database of that name. One test lists databases through /api/sql/databases
 * and checks how an unreachable server is reported. Another runs a SQL job end to end, from
 * staging dumps through local storage to restore, and compares bytes. The last calls
 * SqlServerBackupSource.DumpAsync directly to check dump naming and the cleanup after a failed
 * database.
 */
using System.Security.Cryptography;
using BackupAgent.Core.Interfaces;
using BackupAgent.Services.Sources;
using BackupAgent.Stubs;
using Microsoft.Data.SqlClient;

namespace BackupAgent.Tests;

/// <summary>SQL Server sources against the TDS stand-in.</summary>
public class SqlServerSourceTests
{
    /// <summary>Two databases; "Sales" spans many TDS packets' worth of bytes.</summary>
    private static TdsStandInServer StartServer(string folder)
    {
        // 300,000 random bytes do not compress and span many packets, so any lost or reordered
        // packet would show up as a byte mismatch after restore.
        File.WriteAllBytes(Path.Combine(folder, "Sales"), RandomNumberGenerator.GetBytes(300_000));
        File.WriteAllText(Path.Combine(folder, "Hr"), "hr pages");
        return new TdsStandInServer(folder);
    }

    [Fact]
    public async Task SqlDatabases_ListsTheServersDatabases_AndReportsAnUnreachableServer()
    {
        using var agent = await AgentHost.StartAsync();
        using var server = StartServer(agent.Folder("databases"));
        var (_, body) = await agent.PostJsonAsync("/api/sql/databases", new { server.ConnectionString });
        Assert.True(body.GetProperty("ok").GetBoolean(), body.ToString());
        // The list must be exactly Hr then Sales, in that order.
        Assert.Equal(new[] { "Hr", "Sales" }, body.GetProperty("databases").EnumerateArray().Select(name => name.GetString()));

        // This server is created only for its connection string and disposed at once, so the
        // address it names has nothing behind it.
        var stopped = new TdsStandInServer(agent.Folder("none"));
        // Lowering the connect timeout from 10 to 3 seconds keeps the failed attempt short; if the
        // exact text is absent, Replace leaves the string unchanged.
        var unreachable = stopped.ConnectionString.Replace("Connect Timeout=10", "Connect Timeout=3");
        stopped.Dispose();
        (_, body) = await agent.PostJsonAsync("/api/sql/databases", new { connectionString = unreachable });
        // The failure comes back in the body: ok is false, the database list is empty and the
        // message is not blank.
        Assert.False(body.GetProperty("ok").GetBoolean());
        Assert.Empty(body.GetProperty("databases").EnumerateArray());
        Assert.False(string.IsNullOrWhiteSpace(body.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task SqlJob_DumpsToStaging_StoresLocally_DeletesDumps_AndRestoresSameBytes()
    {
        using var agent = await AgentHost.StartAsync();
        var databases = agent.Folder("databases");
        using var server = StartServer(databases);
        var local = agent.Folder("local");
        agent.WriteSettings(new
        {
            Jobs = new[]
            {
                new
                {
                    // Databases gives Sales and Hr; the connection string is stored protected
                    // through agent.Protect, in the ConnectionStringEncrypted field.
                    Id = "sql", Name = "sql", SourceType = "SqlServer", SendToTelegram = false, SendToLocal = true, LocalPath = local,
                    SqlServer = new { ConnectionStringEncrypted = agent.Protect(server.ConnectionString), Databases = new[] { "Sales", "Hr" } }
                }
            }
        });

        var run = (await agent.BackupAsync("sql")).Single();
        Assert.Equal("Success", run.GetProperty("status").GetString());
        // Two databases give two local artifacts, one dump each.
        Assert.Equal(2, run.GetProperty("localArtifacts").GetInt32());
        // GetFiles would throw if SqlStaging were missing, so the folder must exist yet hold no
        // files at any depth after the run.
        Assert.Empty(Directory.GetFiles(Path.Combine(agent.DataDirectory, "SqlStaging"), "*", SearchOption.AllDirectories));

        var target = Path.Combine(agent.Root, "restored");
        Assert.Equal("Success", (await agent.RestoreAsync(run.GetProperty("id").GetString()!, target)).GetProperty("status").GetString());
        foreach (var database in new[] { "Sales", "Hr" })
        {
            // Each database restores to exactly one file named database_ followed by a timestamp
            // and .bak.
            var restored = Directory.GetFiles(target, database + "_*.bak").Single();
            Assert.Matches(@"_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.bak$", restored);
            // Byte equality with the served file shows that the dump, the local copy and the
            // restore all kept every byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(databases, database)), File.ReadAllBytes(restored));
        }
    }

    [Fact]
    public async Task Dump_NamesEachDumpApart_AndAFailureLeavesNoDumpOfItsRun()
    {
        // A temporary folder holds both the served databases and the staging folder, and the
        // finally block removes it.
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var server = StartServer(Directory.CreateDirectory(Path.Combine(root, "databases")).FullName);
            var staging = Path.Combine(root, "staging");
            var source = new SqlServerBackupSource(new SilentLogger());

            // Taken in one second the names would collide; the _N suffix keeps them apart.
            var dumps = await source.DumpAsync(server.ConnectionString, ["Hr", "Hr", "Hr"], staging, CancellationToken.None);
            // Three dumps of one database in one call must give three different paths.
            Assert.Equal(3, dumps.Distinct().Count());
            Assert.All(dumps, dump => Assert.Equal("hr pages", File.ReadAllText(dump)));
            // Each name must match the Stamp pattern the agent uses for generated file names.
            Assert.All(dumps, dump => Assert.Matches(GeneratedFileNameRegexes.Stamp(), Path.GetFileName(dump)));

            // Sales is dumped first; Nope then makes the server raise a SqlException, and its
            // message names the missing database.
            var error = await Assert.ThrowsAsync<SqlException>(() => source.DumpAsync(server.ConnectionString, ["Sales", "Nope"], staging, CancellationToken.None));
            Assert.Contains("'Nope' does not exist", error.Message);
            // Staging holds exactly the three earlier dumps, so the Sales dump from the failed
            // call was removed while files from the earlier call were kept.
            Assert.Equal(dumps.Order(), Directory.GetFiles(staging).Order());

            // An empty database list is refused with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => source.DumpAsync(server.ConnectionString, [], staging, CancellationToken.None));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Discards every log message, which is all DumpAsync needs when it is built outside the agent.
    /// </summary>
    private sealed class SilentLogger : ILoggerService
    {
        public void Info(string message) { }
        public void Warning(string message) { }
        public void Error(string message, Exception exception) { }
    }
}
