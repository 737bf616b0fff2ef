/*
 * Keeps a SQLite record of backup runs, their per-destination results, the artifacts each run left
 * behind, the parts sent to the telegram_parts table, per-job scheduling state and a key/value
 * meta table. Every public method opens its own short-lived connection through Open, which creates
 * the schema once per instance before the first use. SaveRun writes a run and everything hanging
 * off it in one transaction. Artifacts are shared across runs by (kind, destination fingerprint,
 * location) and tied to runs through link rows, which LoadArtifactLookup and the retention queries
 * read back. Timestamps are stored as fixed-width UTC text, so comparing the strings gives the
 * same order as comparing the times.
 */
namespace BackupAgent.Data;

using System.Globalization;
using Microsoft.Data.Sqlite;
using BackupAgent.Core;
using BackupAgent.Core.Models;

/// <summary>
/// Holds only a connection string and an init flag; no connection outlives a single method call, so
/// one instance can be shared between callers.
/// </summary>
public sealed class BackupDatabase
{
    /// <summary>
    /// These values are written to artifacts.kind, and QueryRuns and LoadArtifactLookup repeat them
    /// as SQL literals, so a change here must also be made in those queries.
    /// </summary>
    public const string ArtifactKindLocal = "local";
    public const string ArtifactKindS3 = "s3";
    public const string ArtifactKindFtp = "ftp";

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this at each start leaves an existing
    /// database alone; for the same reason, columns added to an existing table need
    /// AddColumnIfMissing. Child tables cascade on run deletion, but run_artifacts does not cascade
    /// into artifacts. The UNIQUE(kind, dest_fp, location) constraint is the conflict target that
    /// UpsertArtifact depends on.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE IF NOT EXISTS runs(
            id TEXT PRIMARY KEY,
            job_id TEXT NOT NULL,
            job_name TEXT,
            trigger TEXT,
            started_utc TEXT NOT NULL,
            completed_utc TEXT,
            status TEXT NOT NULL,
            file_name TEXT,
            file_size INTEGER NOT NULL DEFAULT 0,
            source_path TEXT,
            source_key TEXT,
            source_fingerprint TEXT,
            retry_count INTEGER NOT NULL DEFAULT 0,
            error TEXT,
            warnings TEXT,
            telegram_message_id INTEGER,
            bale_sent INTEGER,
            bale_error TEXT,
            encrypted INTEGER NOT NULL DEFAULT 0,
            archive_sha256 TEXT,
            archive_kind TEXT,
            pruned INTEGER NOT NULL DEFAULT 0,
            legacy INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS ix_runs_job ON runs(job_id, started_utc);
        CREATE INDEX IF NOT EXISTS ix_runs_started ON runs(started_utc);
        CREATE TABLE IF NOT EXISTS run_destinations(
            run_id TEXT NOT NULL REFERENCES runs(id) ON DELETE CASCADE,
            name TEXT NOT NULL,
            success INTEGER NOT NULL,
            started_utc TEXT,
            completed_utc TEXT,
            retry_count INTEGER NOT NULL DEFAULT 0,
            error TEXT,
            telegram_message_id INTEGER,
            telegram_file_id TEXT,
            local_path TEXT,
            local_fp TEXT,
            s3_key TEXT,
            s3_fp TEXT,
            ftp_path TEXT,
            ftp_fp TEXT,
            skipped_unchanged INTEGER NOT NULL DEFAULT 0,
            files_uploaded INTEGER NOT NULL DEFAULT 0,
            files_skipped INTEGER NOT NULL DEFAULT 0,
            encrypted INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS ix_run_destinations_run ON run_destinations(run_id);
        CREATE TABLE IF NOT EXISTS artifacts(
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            kind TEXT NOT NULL,
            dest_fp TEXT NOT NULL,
            location TEXT NOT NULL,
            source_key TEXT NOT NULL,
            relative_path TEXT NOT NULL,
            source_fingerprint TEXT NOT NULL,
            size_bytes INTEGER NOT NULL DEFAULT 0,
            encrypted INTEGER NOT NULL DEFAULT 0,
            created_utc TEXT NOT NULL,
            deleted_utc TEXT,
            UNIQUE(kind, dest_fp, location));
        CREATE INDEX IF NOT EXISTS ix_artifacts_lookup
            ON artifacts(kind, dest_fp, source_key, relative_path, source_fingerprint);
        CREATE TABLE IF NOT EXISTS run_artifacts(
            run_id TEXT NOT NULL REFERENCES runs(id) ON DELETE CASCADE,
            artifact_id INTEGER NOT NULL REFERENCES artifacts(id),
            relative_path TEXT NOT NULL,
            PRIMARY KEY(run_id, artifact_id));
        CREATE INDEX IF NOT EXISTS ix_run_artifacts_artifact ON run_artifacts(artifact_id);
        CREATE TABLE IF NOT EXISTS telegram_parts(
            run_id TEXT NOT NULL REFERENCES runs(id) ON DELETE CASCADE,
            part_no INTEGER NOT NULL,
            message_id INTEGER,
            file_id TEXT,
            file_name TEXT,
            size_bytes INTEGER NOT NULL DEFAULT 0,
            sha256 TEXT,
            PRIMARY KEY(run_id, part_no));
        CREATE TABLE IF NOT EXISTS job_state(
            job_id TEXT PRIMARY KEY,
            schedule_sig TEXT,
            next_due_utc TEXT,
            retry_at_utc TEXT,
            retry_count INTEGER NOT NULL DEFAULT 0,
            last_run_utc TEXT,
            last_status TEXT,
            last_success_utc TEXT,
            last_alert_utc TEXT,
            created_utc TEXT NOT NULL);
        """;

    /// <summary>
    /// Guards the one-time schema setup in EnsureInitialized; _initialized is set only after the
    /// schema transaction commits.
    /// </summary>
    private readonly object _initLock = new();
    private readonly string _connectionString;
    private bool _initialized;

    /// <summary>
    /// Uses the agent's standard database location.
    /// </summary>
    public BackupDatabase() : this(AgentPaths.DatabaseFile)
    {
    }

    public BackupDatabase(string databaseFile)
    {
        // The path must contain a directory part: for a bare file name GetDirectoryName gives an
        // empty string, and CreateDirectory rejects that.
        Directory.CreateDirectory(Path.GetDirectoryName(databaseFile)!);
        // ReadWriteCreate creates the file on first open; DefaultTimeout is the command timeout in
        // seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            DefaultTimeout = 30
        }.ToString();
        DatabaseFile = databaseFile;
    }

    public string DatabaseFile { get; }

    /// <summary>
    /// Every public method goes through this, so the schema exists before any query runs; the
    /// caller owns the returned connection and disposes it.
    /// </summary>
    public SqliteConnection Open()
    {
        EnsureInitialized();
        return OpenRaw();
    }

    /// <summary>
    /// foreign_keys is a per-connection setting in SQLite and is off by default, so each new
    /// connection turns it on; without it the cascades and references in Schema are not enforced.
    /// busy_timeout makes a connection wait up to 30 seconds for another connection's lock before
    /// failing.
    /// </summary>
    private SqliteConnection OpenRaw()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 30000;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Uses double-checked locking: the first check skips the lock after setup, and the second
    /// catches a thread that finished setup while this one waited. If anything throws, the flag
    /// stays false and the next Open tries again.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        lock (_initLock)
        {
            if (_initialized)
            {
                return;
            }

            using var connection = OpenRaw();
            using (var pragma = connection.CreateCommand())
            {
                // WAL mode is stored in the database file, so it persists; it is set before
                // BeginTransaction because the journal mode cannot be changed inside a
                // transaction.
                pragma.CommandText = "PRAGMA journal_mode = WAL;";
                pragma.ExecuteNonQuery();
            }

            // Schema creation and column additions are committed together, so a failure leaves no
            // half-built schema.
            using var transaction = connection.BeginTransaction();
            Execute(connection, transaction, Schema);
            // Schema already declares these columns for new databases; this adds them to
            // run_destinations tables created before they existed.
            AddColumnIfMissing(connection, transaction, "run_destinations", "ftp_path", "TEXT");
            AddColumnIfMissing(connection, transaction, "run_destinations", "ftp_fp", "TEXT");
            transaction.Commit();
            _initialized = true;
        }
    }

    private static void AddColumnIfMissing(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        string column,
        string type)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + table + "') WHERE name = $column";
        command.Parameters.AddWithValue("$column", column);
        var exists = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (exists == 0)
        {
            Execute(connection, transaction, $"ALTER TABLE {table} ADD COLUMN {column} {type}");
        }
    }

    /// <summary>
    /// Everything runs in one transaction; if any insert throws, disposing the uncommitted
    /// transaction rolls it back and no partial run is stored. A plain INSERT is used, so saving
    /// the same job Id twice fails on the runs primary key.
    /// </summary>
    public void SaveRun(BackupJob job, string sourcePath)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Normalized exactly as LoadArtifactLookup does it, so later lookups find the artifacts
        // written here.
        var sourceKey = SourceKey(sourcePath);
        // One timestamp is shared by every artifact this save creates.
        var now = DateTime.UtcNow;

        using var connection = Open();
        using var tx = connection.BeginTransaction();

        // The run row goes in first because child rows reference it while foreign keys are on. The
        // id is the Guid in "N" format (32 hex digits, no hyphens). Warnings are newline-joined
        // and capped at the first 50; no warnings stores NULL.
        Execute(connection, tx, """
            INSERT INTO runs(id, job_id, job_name, trigger, started_utc, completed_utc, status, file_name, file_size,
                source_path, source_key, source_fingerprint, retry_count, error, warnings, telegram_message_id,
                bale_sent, bale_error, encrypted, archive_sha256, archive_kind)
            VALUES($id, $job_id, $job_name, $trigger, $started, $completed, $status, $file_name, $file_size,
                $source_path, $source_key, $source_fp, $retry, $error, $warnings, $tg_msg,
                $bale_sent, $bale_error, $encrypted, $archive_sha, $archive_kind)
            """,
            ("$id", job.Id.ToString("N")),
            ("$job_id", job.JobId),
            ("$job_name", job.JobName),
            ("$trigger", job.Trigger),
            ("$started", ToDb(job.StartedAt)),
            ("$completed", ToDb(job.CompletedAt)),
            ("$status", job.Status.ToString()),
            ("$file_name", job.FileName),
            ("$file_size", job.FileSize),
            ("$source_path", sourcePath),
            ("$source_key", sourceKey),
            ("$source_fp", job.SourceFingerprint),
            ("$retry", job.RetryCount),
            ("$error", job.ErrorMessage),
            ("$warnings", job.Warnings.Count == 0 ? null : string.Join("\n", job.Warnings.Take(50))),
            ("$tg_msg", job.TelegramMessageId),
            ("$bale_sent", job.BaleNotificationSent),
            ("$bale_error", job.BaleNotificationError),
            ("$encrypted", job.Encrypted),
            ("$archive_sha", job.ArchiveSha256),
            ("$archive_kind", job.ArchiveKind));

        // Must be the same "N" format as the inserted run id, or the child rows would not match
        // it.
        var runId = job.Id.ToString("N");

        // Each destination gets one result row, then up to three whole-archive artifacts (local,
        // FTP and S3), depending on which location/fingerprint pairs it reports.
        foreach (var destination in job.DestinationResults)
        {
            Execute(connection, tx, """
                INSERT INTO run_destinations(run_id, name, success, started_utc, completed_utc, retry_count, error,
                    telegram_message_id, telegram_file_id, local_path, local_fp, s3_key, s3_fp, ftp_path, ftp_fp,
                    skipped_unchanged, files_uploaded, files_skipped, encrypted)
                VALUES($run, $name, $success, $started, $completed, $retry, $error, $tg_msg, $tg_file, $local_path,
                    $local_fp, $s3_key, $s3_fp, $ftp_path, $ftp_fp, $skipped, $uploaded, $files_skipped, $encrypted)
                """,
                ("$run", runId),
                ("$name", destination.DestinationName),
                ("$success", destination.Success),
                ("$started", ToDb(destination.StartedAt)),
                ("$completed", ToDb(destination.CompletedAt)),
                ("$retry", destination.RetryCount),
                ("$error", destination.ErrorMessage),
                ("$tg_msg", destination.TelegramMessageId),
                ("$tg_file", destination.TelegramFileId),
                ("$local_path", destination.LocalFilePath),
                ("$local_fp", destination.LocalDestinationFingerprint),
                ("$s3_key", destination.S3ObjectKey),
                ("$s3_fp", destination.S3DestinationFingerprint),
                ("$ftp_path", destination.FtpRemotePath),
                ("$ftp_fp", destination.FtpDestinationFingerprint),
                ("$skipped", destination.SkippedUnchanged),
                ("$uploaded", destination.FilesUploaded),
                ("$files_skipped", destination.FilesSkipped),
                ("$encrypted", destination.Encrypted));

            // Only a successful destination that reports both a location and a fingerprint yields
            // an artifact. An empty relative path marks a whole-run artifact rather than a
            // per-file one. The size falls back to the job's file size, and a null source
            // fingerprint becomes an empty string because the column is NOT NULL.
            if (destination.Success && !string.IsNullOrWhiteSpace(destination.LocalFilePath)
                && !string.IsNullOrWhiteSpace(destination.LocalDestinationFingerprint))
            {
                var artifactId = UpsertArtifact(
                    connection,
                    tx,
                    ArtifactKindLocal,
                    destination.LocalDestinationFingerprint,
                    destination.LocalFilePath,
                    sourceKey,
                    string.Empty,
                    job.SourceFingerprint ?? string.Empty,
                    destination.ArtifactSizeBytes ?? job.FileSize,
                    destination.Encrypted,
                    now);
                LinkArtifact(connection, tx, runId, artifactId, string.Empty);
            }

            // Same rule as the local case, applied to the FTP location and fingerprint.
            if (destination.Success && !string.IsNullOrWhiteSpace(destination.FtpRemotePath)
                && !string.IsNullOrWhiteSpace(destination.FtpDestinationFingerprint))
            {
                var artifactId = UpsertArtifact(
                    connection,
                    tx,
                    ArtifactKindFtp,
                    destination.FtpDestinationFingerprint,
                    destination.FtpRemotePath,
                    sourceKey,
                    string.Empty,
                    job.SourceFingerprint ?? string.Empty,
                    destination.ArtifactSizeBytes ?? job.FileSize,
                    destination.Encrypted,
                    now);
                LinkArtifact(connection, tx, runId, artifactId, string.Empty);
            }

            // Same rule again for the S3 object key and fingerprint.
            if (destination.Success && !string.IsNullOrWhiteSpace(destination.S3ObjectKey)
                && !string.IsNullOrWhiteSpace(destination.S3DestinationFingerprint))
            {
                var artifactId = UpsertArtifact(
                    connection,
                    tx,
                    ArtifactKindS3,
                    destination.S3DestinationFingerprint,
                    destination.S3ObjectKey,
                    sourceKey,
                    string.Empty,
                    job.SourceFingerprint ?? string.Empty,
                    destination.ArtifactSizeBytes ?? job.FileSize,
                    destination.Encrypted,
                    now);
                LinkArtifact(connection, tx, runId, artifactId, string.Empty);
            }
        }

        // Per-file artifacts.
        foreach (var file in job.FileArtifacts)
        {
            // Per-file entries have no success flag to check; any entry with both a location and a
            // fingerprint is recorded. Its relative path and the file's own source fingerprint go
            // into the artifact and link rows.
            if (!string.IsNullOrWhiteSpace(file.LocalFilePath)
                && !string.IsNullOrWhiteSpace(file.LocalDestinationFingerprint))
            {
                var artifactId = UpsertArtifact(
                    connection,
                    tx,
                    ArtifactKindLocal,
                    file.LocalDestinationFingerprint,
                    file.LocalFilePath,
                    sourceKey,
                    file.SourceRelativePath,
                    file.SourceFingerprint,
                    file.SizeBytes,
                    file.Encrypted,
                    now);
                LinkArtifact(connection, tx, runId, artifactId, file.SourceRelativePath);
            }

            if (!string.IsNullOrWhiteSpace(file.FtpRemotePath)
                && !string.IsNullOrWhiteSpace(file.FtpDestinationFingerprint))
            {
                var artifactId = UpsertArtifact(
                    connection,
                    tx,
                    ArtifactKindFtp,
                    file.FtpDestinationFingerprint,
                    file.FtpRemotePath,
                    sourceKey,
                    file.SourceRelativePath,
                    file.SourceFingerprint,
                    file.SizeBytes,
                    file.Encrypted,
                    now);
                LinkArtifact(connection, tx, runId, artifactId, file.SourceRelativePath);
            }

            if (!string.IsNullOrWhiteSpace(file.S3ObjectKey)
                && !string.IsNullOrWhiteSpace(file.S3DestinationFingerprint))
            {
                var artifactId = UpsertArtifact(
                    connection,
                    tx,
                    ArtifactKindS3,
                    file.S3DestinationFingerprint,
                    file.S3ObjectKey,
                    sourceKey,
                    file.SourceRelativePath,
                    file.SourceFingerprint,
                    file.SizeBytes,
                    file.Encrypted,
                    now);
                LinkArtifact(connection, tx, runId, artifactId, file.SourceRelativePath);
            }
        }

        // Keyed by (run_id, part_no) with INSERT OR REPLACE, so if a part number repeats in the
        // list, the last entry wins.
        foreach (var part in job.TelegramParts)
        {
            Execute(connection, tx, """
                INSERT OR REPLACE INTO telegram_parts(run_id, part_no, message_id, file_id, file_name, size_bytes, sha256)
                VALUES($run, $part, $msg, $file_id, $file_name, $size, $sha)
                """,
                ("$run", runId),
                ("$part", part.PartNumber),
                ("$msg", part.MessageId),
                ("$file_id", part.FileId),
                ("$file_name", part.FileName),
                ("$size", part.SizeBytes),
                ("$sha", part.Sha256));
        }

        // Only this commit makes the run, its destinations, artifacts, links and parts visible.
        tx.Commit();
    }

    /// <summary>
    /// A null jobId lists runs across all jobs.
    /// </summary>
    public IReadOnlyList<RunSummary> ListRuns(int limit, string? jobId = null) =>
        QueryRuns(limit, jobId, null);

    /// <summary>
    /// Reuses QueryRuns with an id filter and a limit of 1; an unknown id gives null.
    /// </summary>
    public RunSummary? GetRun(string runId) =>
        QueryRuns(1, null, runId).FirstOrDefault();

    /// <summary>
    /// "$x IS NULL OR ..." makes each filter optional. The artifact counts use correlated
    /// subqueries that ignore soft-deleted artifacts. Newest-first ordering works on the text
    /// column because ToDb writes a fixed-width format. The limit is clamped: 0 or -5 becomes 1,
    /// and 10000 becomes 5000.
    /// </summary>
    private List<RunSummary> QueryRuns(int limit, string? jobId, string? runId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT r.id, r.job_id, r.job_name, r.trigger, r.started_utc, r.completed_utc, r.status, r.file_name,
                   r.file_size, r.source_path, r.error, r.encrypted, r.pruned, r.legacy,
                   (SELECT COUNT(*) FROM run_artifacts ra JOIN artifacts a ON a.id = ra.artifact_id
                        WHERE ra.run_id = r.id AND a.deleted_utc IS NULL AND a.kind = 'local') AS local_count,
                   (SELECT COUNT(*) FROM run_artifacts ra JOIN artifacts a ON a.id = ra.artifact_id
                        WHERE ra.run_id = r.id AND a.deleted_utc IS NULL AND a.kind = 's3') AS s3_count,
                   (SELECT COUNT(*) FROM telegram_parts tp WHERE tp.run_id = r.id) AS telegram_parts,
                   r.archive_kind, r.archive_sha256,
                   (SELECT COUNT(*) FROM run_artifacts ra JOIN artifacts a ON a.id = ra.artifact_id
                        WHERE ra.run_id = r.id AND a.deleted_utc IS NULL AND a.kind = 'ftp') AS ftp_count
            FROM runs r
            WHERE ($job IS NULL OR r.job_id = $job) AND ($run IS NULL OR r.id = $run)
            ORDER BY r.started_utc DESC
            LIMIT $limit
            """;
        // Binding DBNull makes the "$job IS NULL" test true, which turns the filter off.
        command.Parameters.AddWithValue("$job", (object?)jobId ?? DBNull.Value);
        command.Parameters.AddWithValue("$run", (object?)runId ?? DBNull.Value);
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
        using var reader = command.ExecuteReader();
        var results = new List<RunSummary>();
        while (reader.Read())
        {
            // The ordinals follow the SELECT list, where ftp_count comes last at 19, after the
            // archive columns. A missing archive_kind becomes "Legacy" when the legacy flag is set
            // and "File" otherwise.
            results.Add(new RunSummary
            {
                Id = reader.GetString(0),
                JobId = reader.GetString(1),
                JobName = GetStringOrNull(reader, 2) ?? string.Empty,
                Trigger = GetStringOrNull(reader, 3) ?? string.Empty,
                StartedUtc = FromDb(reader.GetString(4)),
                CompletedUtc = reader.IsDBNull(5) ? null : FromDb(reader.GetString(5)),
                Status = reader.GetString(6),
                FileName = GetStringOrNull(reader, 7),
                FileSize = reader.GetInt64(8),
                SourcePath = GetStringOrNull(reader, 9),
                Error = GetStringOrNull(reader, 10),
                Encrypted = reader.GetInt64(11) != 0,
                Pruned = reader.GetInt64(12) != 0,
                Legacy = reader.GetInt64(13) != 0,
                LocalArtifactCount = reader.GetInt32(14),
                S3ArtifactCount = reader.GetInt32(15),
                TelegramPartCount = reader.GetInt32(16),
                ArchiveKind = GetStringOrNull(reader, 17) ?? (reader.GetInt64(13) != 0 ? "Legacy" : "File"),
                ArchiveSha256 = GetStringOrNull(reader, 18),
                FtpArtifactCount = reader.GetInt32(19)
            });
        }

        return results;
    }

    /// <summary>
    /// Newest run by started time, or null when there are none.
    /// </summary>
    public RunSummary? GetLastRun(string? jobId = null) => ListRuns(1, jobId).FirstOrDefault();

    /// <summary>
    /// Returns only artifacts that are not soft-deleted. The relative path comes from the link row,
    /// not from the artifact, and sorting by it puts whole-run artifacts (empty path) before
    /// per-file ones.
    /// </summary>
    public IReadOnlyList<RunArtifact> GetRunArtifacts(string runId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT a.id, a.kind, a.dest_fp, a.location, ra.relative_path, a.source_fingerprint, a.size_bytes, a.encrypted
            FROM run_artifacts ra JOIN artifacts a ON a.id = ra.artifact_id
            WHERE ra.run_id = $run AND a.deleted_utc IS NULL
            ORDER BY ra.relative_path
            """;
        command.Parameters.AddWithValue("$run", runId);
        using var reader = command.ExecuteReader();
        var artifacts = new List<RunArtifact>();
        while (reader.Read())
        {
            artifacts.Add(new RunArtifact(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetInt64(6),
                reader.GetInt64(7) != 0));
        }

        return artifacts;
    }

    /// <summary>
    /// Returned in part-number order; a missing message id stays null, while a missing file name or
    /// hash becomes an empty string.
    /// </summary>
    public IReadOnlyList<TelegramPartResult> GetTelegramParts(string runId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT part_no, message_id, file_id, file_name, size_bytes, sha256
            FROM telegram_parts WHERE run_id = $run ORDER BY part_no
            """;
        command.Parameters.AddWithValue("$run", runId);
        using var reader = command.ExecuteReader();
        var parts = new List<TelegramPartResult>();
        while (reader.Read())
        {
            parts.Add(new TelegramPartResult
            {
                PartNumber = reader.GetInt32(0),
                MessageId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
                FileId = GetStringOrNull(reader, 2),
                FileName = GetStringOrNull(reader, 3) ?? string.Empty,
                SizeBytes = reader.GetInt64(4),
                Sha256 = GetStringOrNull(reader, 5) ?? string.Empty
            });
        }

        return parts;
    }

    // -------- skip / incremental artifact lookup --------

    public ArtifactLookup LoadArtifactLookup(
        string sourcePath,
        string? localFingerprint,
        string? s3Fingerprint,
        bool encrypted,
        string? ftpFingerprint = null)
    {
        // Finds live artifacts with the same normalized source and the same encryption flag at the
        // given destinations. A null fingerprint binds NULL, and "dest_fp = NULL" never matches,
        // so that destination kind contributes nothing. Rows are passed newest id first.
        var lookup = new ArtifactLookup();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT kind, dest_fp, location, relative_path, source_fingerprint
            FROM artifacts
            WHERE source_key = $source AND deleted_utc IS NULL AND encrypted = $encrypted
              AND ((kind = 'local' AND dest_fp = $local) OR (kind = 's3' AND dest_fp = $s3)
                   OR (kind = 'ftp' AND dest_fp = $ftp))
            ORDER BY id DESC
            """;
        command.Parameters.AddWithValue("$source", SourceKey(sourcePath));
        command.Parameters.AddWithValue("$encrypted", encrypted);
        command.Parameters.AddWithValue("$local", (object?)localFingerprint ?? DBNull.Value);
        command.Parameters.AddWithValue("$s3", (object?)s3Fingerprint ?? DBNull.Value);
        command.Parameters.AddWithValue("$ftp", (object?)ftpFingerprint ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The Add arguments are kind, relative path, source fingerprint, location, which is
            // not the SELECT order.
            lookup.Add(reader.GetString(0), reader.GetString(3), reader.GetString(4), reader.GetString(2));
        }

        return lookup;
    }

    /// <summary>
    /// Unlike ListRuns, this has no limit; every matching run is returned, newest first.
    /// </summary>
    public IReadOnlyList<RunInfo> GetRunInfos(string? jobId = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, job_id, started_utc, completed_utc, status, pruned FROM runs
            WHERE ($job IS NULL OR job_id = $job)
            ORDER BY started_utc DESC
            """;
        command.Parameters.AddWithValue("$job", (object?)jobId ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        var runs = new List<RunInfo>();
        while (reader.Read())
        {
            runs.Add(new RunInfo(
                reader.GetString(0),
                reader.GetString(1),
                FromDb(reader.GetString(2)),
                reader.IsDBNull(3) ? null : FromDb(reader.GetString(3)),
                reader.GetString(4),
                reader.GetInt64(5) != 0));
        }

        return runs;
    }

    // -------- retention support --------

    /// <summary>
    /// Returns artifacts whose every referencing run is contained in
    /// <paramref name="expiredRunIds"/> — the only ones safe to delete physically.
    /// </summary>
    public IReadOnlyList<ArtifactRecord> GetArtifactsOnlyReferencedBy(IReadOnlyCollection<string> expiredRunIds)
    {
        // An empty set returns before a connection is opened.
        if (expiredRunIds.Count == 0)
        {
            return Array.Empty<ArtifactRecord>();
        }

        using var connection = Open();
        using var tx = connection.BeginTransaction();
        // TEMP tables are per connection, and each call opens a fresh one; the DELETE also clears
        // a table left over under IF NOT EXISTS. INSERT OR IGNORE drops duplicate ids.
        Execute(connection, tx, "CREATE TEMP TABLE IF NOT EXISTS expired_runs(id TEXT PRIMARY KEY); DELETE FROM expired_runs;");
        foreach (var runId in expiredRunIds)
        {
            Execute(connection, tx, "INSERT OR IGNORE INTO expired_runs(id) VALUES($id)", ("$id", runId));
        }

        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // Selects live artifacts linked to at least one expired run and to no other run. Example:
        // artifact A linked to r1 and r2; with {r1} expired A is excluded, and with {r1, r2} it is
        // returned once thanks to DISTINCT.
        command.CommandText = """
            SELECT DISTINCT a.id, a.kind, a.dest_fp, a.location, a.size_bytes, a.created_utc
            FROM artifacts a
            JOIN run_artifacts ra ON ra.artifact_id = a.id
            JOIN expired_runs e ON e.id = ra.run_id
            WHERE a.deleted_utc IS NULL
              AND NOT EXISTS (
                  SELECT 1 FROM run_artifacts other
                  WHERE other.artifact_id = a.id
                    AND other.run_id NOT IN (SELECT id FROM expired_runs))
            """;
        var result = new List<ArtifactRecord>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                result.Add(new ArtifactRecord(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt64(4),
                    FromDb(reader.GetString(5))));
            }
        }

        // Clears the id list before committing.
        Execute(connection, tx, "DELETE FROM expired_runs;");
        tx.Commit();
        return result;
    }

    /// <summary>
    /// How many distinct non-deleted artifacts the given runs reference.
    /// </summary>
    public int CountLiveArtifactsOfRuns(IReadOnlyCollection<string> runIds)
    {
        // Builds one parameter per id, so three ids give "IN ($r0,$r1,$r2)". The names and the
        // bound values both follow runIds' enumeration order. COUNT(DISTINCT) counts an artifact
        // shared by two of the runs once.
        if (runIds.Count == 0)
        {
            return 0;
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        var parameterNames = runIds.Select((_, index) => "$r" + index).ToList();
        command.CommandText =
            "SELECT COUNT(DISTINCT a.id) FROM run_artifacts ra JOIN artifacts a ON a.id = ra.artifact_id " +
            "WHERE a.deleted_utc IS NULL AND ra.run_id IN (" + string.Join(",", parameterNames) + ")";
        var i = 0;
        foreach (var runId in runIds)
        {
            command.Parameters.AddWithValue(parameterNames[i++], runId);
        }

        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A soft delete: rows stay so links and history remain. UpsertArtifact clears deleted_utc
    /// again if the same kind, fingerprint and location is recorded later. All ids get the same
    /// timestamp.
    /// </summary>
    public void MarkArtifactsDeleted(IEnumerable<long> artifactIds)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        var now = ToDb(DateTime.UtcNow);
        foreach (var id in artifactIds)
        {
            Execute(connection, tx, "UPDATE artifacts SET deleted_utc = $now WHERE id = $id",
                ("$now", now),
                ("$id", id));
        }

        tx.Commit();
    }

    /// <summary>
    /// Flags a run only when no live artifact remains linked to it, so it takes effect only after
    /// MarkArtifactsDeleted. A run that never had artifacts is flagged too. A flag once set is
    /// never cleared here.
    /// </summary>
    public void MarkRunsPrunedWhereEmpty(IEnumerable<string> runIds)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        foreach (var runId in runIds)
        {
            Execute(connection, tx, """
                UPDATE runs SET pruned = 1
                WHERE id = $id AND NOT EXISTS (
                    SELECT 1 FROM run_artifacts ra JOIN artifacts a ON a.id = ra.artifact_id
                    WHERE ra.run_id = $id AND a.deleted_utc IS NULL)
                """,
                ("$id", runId));
        }

        tx.Commit();
    }

    // -------- job state --------

    public JobState? GetJobState(string jobId)
    {
        // Null when the job has no stored state yet.
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT job_id, schedule_sig, next_due_utc, retry_at_utc, retry_count, last_run_utc, last_status,
                   last_success_utc, last_alert_utc, created_utc
            FROM job_state WHERE job_id = $job
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new JobState
        {
            JobId = reader.GetString(0),
            ScheduleSignature = GetStringOrNull(reader, 1),
            NextDueUtc = ReadDate(reader, 2),
            RetryAtUtc = ReadDate(reader, 3),
            RetryCount = reader.GetInt32(4),
            LastRunUtc = ReadDate(reader, 5),
            LastStatus = GetStringOrNull(reader, 6),
            LastSuccessUtc = ReadDate(reader, 7),
            LastAlertUtc = ReadDate(reader, 8),
            CreatedUtc = FromDb(reader.GetString(9))
        };
    }

    /// <summary>
    /// An upsert on job_id. created_utc is absent from the UPDATE SET list, so the first insert's
    /// creation time is kept.
    /// </summary>
    public void SaveJobState(JobState state)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO job_state(job_id, schedule_sig, next_due_utc, retry_at_utc, retry_count, last_run_utc,
                last_status, last_success_utc, last_alert_utc, created_utc)
            VALUES($job, $sig, $next, $retry_at, $retry_count, $last_run, $last_status, $last_success, $last_alert, $created)
            ON CONFLICT(job_id) DO UPDATE SET
                schedule_sig = excluded.schedule_sig,
                next_due_utc = excluded.next_due_utc,
                retry_at_utc = excluded.retry_at_utc,
                retry_count = excluded.retry_count,
                last_run_utc = excluded.last_run_utc,
                last_status = excluded.last_status,
                last_success_utc = excluded.last_success_utc,
                last_alert_utc = excluded.last_alert_utc
            """;
        command.Parameters.AddWithValue("$job", state.JobId);
        command.Parameters.AddWithValue("$sig", (object?)state.ScheduleSignature ?? DBNull.Value);
        command.Parameters.AddWithValue("$next", ToDbValue(state.NextDueUtc));
        command.Parameters.AddWithValue("$retry_at", ToDbValue(state.RetryAtUtc));
        command.Parameters.AddWithValue("$retry_count", state.RetryCount);
        command.Parameters.AddWithValue("$last_run", ToDbValue(state.LastRunUtc));
        command.Parameters.AddWithValue("$last_status", (object?)state.LastStatus ?? DBNull.Value);
        command.Parameters.AddWithValue("$last_success", ToDbValue(state.LastSuccessUtc));
        command.Parameters.AddWithValue("$last_alert", ToDbValue(state.LastAlertUtc));
        command.Parameters.AddWithValue("$created", ToDb(state.CreatedUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// MAX on the text column gives the latest time because of the fixed-width UTC format. The
    /// statuses match the strings SaveRun writes from job.Status.ToString(). With no matching run,
    /// MAX yields NULL, the "as string" cast gives null, and so does the method.
    /// </summary>
    public DateTime? GetLastSuccessUtc(string jobId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT MAX(completed_utc) FROM runs
            WHERE job_id = $job AND status IN ('Success', 'PartialSuccess') AND completed_utc IS NOT NULL
            """;
        command.Parameters.AddWithValue("$job", jobId);
        var value = command.ExecuteScalar() as string;
        return value is null ? null : FromDb(value);
    }

    /// <summary>
    /// A missing key and a stored NULL both return null.
    /// </summary>
    public string? GetMeta(string key)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM meta WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// An upsert on key; a null value stores SQL NULL.
    /// </summary>
    public void SetMeta(string key, string? value)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO meta(key, value) VALUES($key, $value) " +
                              "ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", (object?)value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    // -------- shared helpers --------

    internal static long UpsertArtifact(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string kind,
        string destinationFingerprint,
        string location,
        string sourceKey,
        string relativePath,
        string sourceFingerprint,
        long sizeBytes,
        bool encrypted,
        DateTime createdUtc)
    {
        // On conflict only deleted_utc is reset, so size, source fingerprint and created time keep
        // their first-written values. RETURNING gives the id on both the insert and the update
        // path. A negative size is stored as 0.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO artifacts(kind, dest_fp, location, source_key, relative_path, source_fingerprint, size_bytes,
                encrypted, created_utc)
            VALUES($kind, $fp, $location, $source, $relative, $source_fp, $size, $encrypted, $created)
            ON CONFLICT(kind, dest_fp, location) DO UPDATE SET deleted_utc = NULL
            RETURNING id
            """;
        command.Parameters.AddWithValue("$kind", kind);
        command.Parameters.AddWithValue("$fp", destinationFingerprint);
        command.Parameters.AddWithValue("$location", location);
        command.Parameters.AddWithValue("$source", sourceKey);
        command.Parameters.AddWithValue("$relative", relativePath);
        command.Parameters.AddWithValue("$source_fp", sourceFingerprint);
        command.Parameters.AddWithValue("$size", Math.Max(0, sizeBytes));
        command.Parameters.AddWithValue("$encrypted", encrypted);
        command.Parameters.AddWithValue("$created", ToDb(createdUtc));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// INSERT OR IGNORE on (run_id, artifact_id): if one run links the same artifact twice, the
    /// first relative path is kept.
    /// </summary>
    internal static void LinkArtifact(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string runId,
        long artifactId,
        string relativePath)
    {
        Execute(connection, transaction,
            "INSERT OR IGNORE INTO run_artifacts(run_id, artifact_id, relative_path) VALUES($run, $artifact, $relative)",
            ("$run", runId),
            ("$artifact", artifactId),
            ("$relative", relativePath));
    }

    /// <summary>
    /// Null values are bound as DBNull. The shared helper for every write, including the
    /// multi-statement Schema text and the temp-table setup.
    /// </summary>
    internal static void Execute(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Matching depends on this being stable: the path is made absolute, trailing slashes and
    /// backslashes are trimmed, and it is uppercased. For example, "c:\data\" becomes "C:\DATA". If
    /// GetFullPath throws, the trimmed, uppercased input is used instead; null or blank gives an
    /// empty string.
    /// </summary>
    public static string SourceKey(string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(sourcePath).TrimEnd('\\', '/').ToUpperInvariant();
        }
        catch
        {
            return sourcePath.Trim().ToUpperInvariant();
        }
    }

    /// <summary>
    /// Null stays null, so Execute binds it as DBNull.
    /// </summary>
    internal static string? ToDb(DateTime? value) => value.HasValue ? ToDb(value.Value) : null;

    /// <summary>
    /// Unspecified-kind values are treated as local time. Seven fractional digits plus "Z" keep
    /// every value the same width, which the text ordering and MAX queries depend on.
    /// </summary>
    internal static string ToDb(DateTime value)
    {
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime()
        };

        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns DBNull directly for the AddWithValue calls, which do not go through Execute's null
    /// handling.
    /// </summary>
    private static object ToDbValue(DateTime? value) => value.HasValue ? ToDb(value.Value) : DBNull.Value;

    /// <summary>
    /// AssumeUniversal plus AdjustToUniversal gives a Utc-kind DateTime even if the stored text
    /// lacked the Z.
    /// </summary>
    internal static DateTime FromDb(string value) => DateTime.Parse(
        value,
        CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// Reads a nullable timestamp column; NULL becomes null.
    /// </summary>
    private static DateTime? ReadDate(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : FromDb(reader.GetString(ordinal));

    /// <summary>
    /// Reads a nullable text column; NULL becomes null.
    /// </summary>
    private static string? GetStringOrNull(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
}
