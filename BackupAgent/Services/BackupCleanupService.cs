/*
 * Deletes backup archives whose runs have expired, either by an age cut-off the caller picks or by
 * a job's own retention policy. Both entry points take the instance lock and then the shared
 * operation gate. They then build a CleanupPlan from the database: artifacts referenced only by
 * expired runs, sorted by kind and checked against the destinations the current configuration can
 * produce. DeleteAsync removes each planned item, tallies outcomes in a BackupCleanupResult, and
 * finally marks deleted artifacts and expired runs in the database. Remote artifacts whose
 * destination or key cannot be matched are only counted as unverified.
 */
using System.Text.Json.Serialization;
using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;
using BackupAgent.Data;
using BackupAgent.Services.Destinations;
using BackupAgent.Services.Retention;
using Amazon.S3;
using Amazon.S3.Model;
using FluentFTP;

namespace BackupAgent.Services;

/// <summary>
/// Removes backup archives that fall outside the retention window from all local
/// destinations and verifiable S3 and FTP mirrors.
/// </summary>
public sealed class BackupCleanupService
{
    private readonly RuntimeSettingsProvider _settingsProvider;
    private readonly BackupDatabase _database;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Admits one cleanup per instance at a time; ExecuteAsync and ApplyJobRetentionAsync wait on
    /// it before the shared gate and release it last.
    /// </summary>
    private readonly SemaphoreSlim _cleanupLock = new(1, 1);

    public BackupCleanupService(RuntimeSettingsProvider settingsProvider, BackupDatabase database, ILoggerService logger)
    {
        _settingsProvider = settingsProvider;
        _database = database;
        _logger = logger;
    }

    /// <summary>
    /// Builds the plan without deleting anything and takes no lock itself. With retentionDays 30
    /// the cut-off is thirty days before now in UTC, and the runs RetentionPlanner.ExpiredByAge
    /// selects against it feed BuildPlan. FTP items are added into the S3 count and byte totals.
    /// ProtectedLatestCount counts live artifacts of each job's latest successful run, drawn from
    /// the same snapshot.
    /// </summary>
    public BackupCleanupPreview CreatePreview(int retentionDays)
    {
        ValidateRetentionDays(retentionDays);
        var configuration = _settingsProvider.LoadConfiguration();
        var cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);
        // One consistent snapshot (all runs) used for both the age and the count policy.
        var allRuns = _database.GetRunInfos(null);
        var expired = RetentionPlanner.ExpiredByAge(allRuns, cutoffUtc);
        var plan = BuildPlan(configuration, expired);
        return new BackupCleanupPreview
        {
            RetentionDays = retentionDays,
            CutoffUtc = cutoffUtc,
            LocalFileCount = plan.Local.Count,
            LocalBytes = plan.Local.Sum(item => item.SizeBytes),
            S3ObjectCount = plan.S3.Count + plan.Ftp.Count,
            S3Bytes = plan.S3.Sum(item => item.SizeBytes) + plan.Ftp.Sum(item => item.SizeBytes),
            UnverifiedS3ObjectCount = plan.Unverified,
            ProtectedLatestCount = _database.CountLiveArtifactsOfRuns(RetentionPlanner.LatestSuccessfulPerJob(allRuns)),
            Plan = plan
        };
    }

    /// <summary>
    /// Plans and deletes in one pass under both locks, so its plan is built only after any other
    /// cleanup on this instance has finished. The preview totals are copied into the result, which
    /// DeleteAsync then fills with the actual deleted, failed and freed figures.
    /// </summary>
    public async Task<BackupCleanupResult> ExecuteAsync(int retentionDays, CancellationToken cancellationToken = default)
    {
        ValidateRetentionDays(retentionDays);
        // Awaited before the try, so if this wait is cancelled the finally block never releases a
        // lock this call did not get.
        await _cleanupLock.WaitAsync(cancellationToken);
        // Records whether the shared gate was entered, so a cancelled gate wait does not release a
        // gate this call never held.
        var gateAcquired = false;
        try
        {
            await BackupCleanupOperationGate.Shared.WaitAsync(cancellationToken);
            gateAcquired = true;
            var preview = CreatePreview(retentionDays);
            var result = new BackupCleanupResult
            {
                RetentionDays = preview.RetentionDays,
                CutoffUtc = preview.CutoffUtc,
                LocalFileCount = preview.LocalFileCount,
                LocalBytes = preview.LocalBytes,
                S3ObjectCount = preview.S3ObjectCount,
                S3Bytes = preview.S3Bytes,
                UnverifiedS3ObjectCount = preview.UnverifiedS3ObjectCount,
                ProtectedLatestCount = preview.ProtectedLatestCount
            };
            // Configuration is loaded a second time here, apart from the load CreatePreview
            // planned with; the FTP connection settings come from this one.
            await DeleteAsync(_settingsProvider.LoadConfiguration(), preview.Plan, result, cancellationToken);
            return result;
        }
        finally
        {
            if (gateAcquired) BackupCleanupOperationGate.Shared.Release();
            _cleanupLock.Release();
        }
    }

    /// <summary>
    /// Applies a job's retention policy after one of its runs, using only the job's own runs
    /// and the artifacts no surviving run references.
    /// Returns null when the job has no policy or nothing was released.
    /// </summary>
    public async Task<BackupCleanupResult?> ApplyJobRetentionAsync(
        AgentConfiguration configuration,
        BackupJobDefinition job,
        CancellationToken cancellationToken)
    {
        // A disabled policy returns before any lock is taken.
        if (!job.Retention.Enabled) return null;
        // Serialize against manual cleanup (preview and execute alike): both plan from one
        // run snapshot and delete destinations, so two planners must not interleave.
        await _cleanupLock.WaitAsync(cancellationToken);
        var gateAcquired = false;
        try
        {
            await BackupCleanupOperationGate.Shared.WaitAsync(cancellationToken);
            gateAcquired = true;
            var jobRuns = _database.GetRunInfos(job.Id);
            // Keep set and expired runs come from this job's runs only, so runs of other jobs are
            // never expired on this path.
            var keep = RetentionPlanner.SelectRunsToKeep(jobRuns, job.Retention);
            var expired = RetentionPlanner.ExpiredRuns(jobRuns, keep);
            // Returning here still runs the finally block, which releases both locks.
            if (expired.Count == 0) return null;

            var plan = BuildPlan(configuration, expired);
            // RetentionDays and CutoffUtc keep their default values on this path, since it expires
            // by policy rather than age; ProtectedLatestCount holds the number of kept runs, not
            // artifacts.
            var result = new BackupCleanupResult
            {
                LocalFileCount = plan.Local.Count,
                LocalBytes = plan.Local.Sum(item => item.SizeBytes),
                S3ObjectCount = plan.S3.Count + plan.Ftp.Count,
                S3Bytes = plan.S3.Sum(item => item.SizeBytes) + plan.Ftp.Sum(item => item.SizeBytes),
                UnverifiedS3ObjectCount = plan.Unverified,
                ProtectedLatestCount = keep.Count
            };
            // Individually failed deletions keep their history rows so a later pass retries them.
            await DeleteAsync(configuration, plan, result, cancellationToken);
            _logger.Info($"Retention for job '{job.Name}': kept {keep.Count} run(s), released {expired.Count}; " +
                $"deleted {result.LocalDeletedCount} local file(s) and {result.S3DeletedCount} S3 object(s).");
            return result;
        }
        finally
        {
            if (gateAcquired) BackupCleanupOperationGate.Shared.Release();
            _cleanupLock.Release();
        }
    }

    /// <summary>
    /// Turns expired run ids into a plan. A local artifact is planned only if its path lies under a
    /// local root, taken from each job's effective path plus the global path, with blank roots
    /// dropped and duplicates removed ignoring case. Local artifacts outside every root are left
    /// out and not counted. FTP artifacts need a fingerprint match; S3 artifacts need a fingerprint
    /// match and a key that passes IsSafeManagedKey. Unmatched remote artifacts only raise
    /// Unverified.
    /// </summary>
    private CleanupPlan BuildPlan(AgentConfiguration configuration, IReadOnlyCollection<string> expiredRunIds)
    {
        var plan = new CleanupPlan { ExpiredRunIds = expiredRunIds.ToList() };
        // Only archives no surviving run references are deleted.
        var artifacts = _database.GetArtifactsOnlyReferencedBy(expiredRunIds);
        var document = configuration.Document;
        var localRoots = configuration.Jobs
            .Select(job => RuntimeSettingsProvider.EffectiveLocalPath(document, job))
            .Append(document.Backup.LocalPath)
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var s3Destinations = CurrentS3Fingerprints(configuration);
        var ftpDestinations = CurrentFtpFingerprints(configuration);
        // Normalises the prefix, e.g. " /backups/daily/ " becomes "backups/daily"; a null prefix
        // becomes empty, which lets any otherwise valid key through.
        var prefix = document.S3.KeyPrefix?.Trim().Trim('/').Replace('\\', '/') ?? string.Empty;
        foreach (var artifact in artifacts)
        {
            // Artifacts of any kind other than these three are neither planned nor counted.
            if (artifact.Kind == BackupDatabase.ArtifactKindLocal)
            {
                if (localRoots.Any(root => IsWithinDestination(artifact.Location, root))) plan.Local.Add(artifact);
            }
            else if (artifact.Kind == BackupDatabase.ArtifactKindFtp)
            {
                if (ftpDestinations.Contains(artifact.DestinationFingerprint)) plan.Ftp.Add(artifact);
                else plan.Unverified++;
            }
            else if (artifact.Kind == BackupDatabase.ArtifactKindS3)
            {
                if (s3Destinations.Contains(artifact.DestinationFingerprint) && IsSafeManagedKey(artifact.Location, prefix)) plan.S3.Add(artifact);
                else plan.Unverified++;
            }
        }
        return plan;
    }

    /// <summary>
    /// Deletes local files, then S3 objects, then FTP files, gathering the ids of artifacts that
    /// are gone. A failure on one item is counted and logged by exception type only, and the loop
    /// moves on. Cancellation is checked before each item and rethrown instead of counted; when
    /// that happens, the history update at the end does not run.
    /// </summary>
    private async Task DeleteAsync(AgentConfiguration configuration, CleanupPlan plan, BackupCleanupResult result, CancellationToken cancellationToken)
    {
        var deleted = new List<long>();
        foreach (var artifact in plan.Local)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var file = new FileInfo(artifact.Location);
                // A reparse point such as a symbolic link is not deleted and so counts as failed.
                // A file already missing counts as deleted, because success is judged only by the
                // path no longer existing.
                if (file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
                if (!File.Exists(artifact.Location))
                {
                    result.LocalDeletedCount++;
                    result.LocalBytesFreed += artifact.SizeBytes;
                    deleted.Add(artifact.Id);
                }
                else result.LocalFailedCount++;
            }
            catch (Exception ex)
            {
                result.LocalFailedCount++;
                _logger.Warning($"Cleanup could not delete a local backup ({ex.GetType().Name}).");
            }
        }

        // Credentials are loaded only when S3 work exists. A failure before the loop, such as
        // missing credentials or client creation, adds every planned S3 item to the failure count.
        if (plan.S3.Count > 0)
        {
            try
            {
                var s3Settings = _settingsProvider.LoadCleanupSettings(includeS3Credentials: true);
                if (string.IsNullOrWhiteSpace(s3Settings.S3AccessKeyId) || string.IsNullOrWhiteSpace(s3Settings.S3SecretAccessKey))
                    throw new InvalidOperationException("S3 credentials are not configured.");
                using var client = S3BackupDestination.CreateClient(s3Settings);
                foreach (var artifact in plan.S3)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // The bucket name is trimmed for each request, and the stored location is
                        // used as the object key unchanged.
                        await client.DeleteObjectAsync(new DeleteObjectRequest { BucketName = s3Settings.S3BucketName.Trim(), Key = artifact.Location }, cancellationToken);
                        result.S3DeletedCount++;
                        result.S3BytesFreed += artifact.SizeBytes;
                        deleted.Add(artifact.Id);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        result.S3FailedCount++;
                        _logger.Warning($"Cleanup could not delete an S3 backup object ({ex.GetType().Name}).");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.S3FailedCount += plan.S3.Count;
                _logger.Warning($"Cleanup could not connect to the configured S3 destination ({ex.GetType().Name}).");
            }
        }

        // FTP outcomes go into the S3 counters, so S3DeletedCount, S3BytesFreed and S3FailedCount
        // cover both remote kinds.
        if (plan.Ftp.Count > 0)
        {
            // Connection settings come from the current configuration.
            var ftpSettings = RuntimeSettingsProvider.FtpConnectionSettings(configuration);
            try
            {
                var client = FtpBackupDestination.CreateClient(ftpSettings);
                try
                {
                    await client.Connect(cancellationToken);
                    foreach (var artifact in plan.Ftp)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            // A file already absent on the server still counts as deleted, so its
                            // record is marked.
                            if (await client.FileExists(artifact.Location, cancellationToken)) await client.DeleteFile(artifact.Location, cancellationToken);
                            result.S3DeletedCount++;
                            result.S3BytesFreed += artifact.SizeBytes;
                            deleted.Add(artifact.Id);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            result.S3FailedCount++;
                            _logger.Warning($"Cleanup could not delete an FTP backup file ({ex.GetType().Name}).");
                        }
                    }
                }
                finally
                {
                    // Disposed in finally so the connection is closed even when Connect or a
                    // deletion throws.
                    if (client is not null) await client.DisposeAsync();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A failure to create or connect the client adds every planned FTP item to the
                // failure count.
                result.S3FailedCount += plan.Ftp.Count;
                _logger.Warning($"Cleanup could not connect to the FTP server ({ex.GetType().Name}).");
            }
        }

        // A failed history write is reported as an outcome, never folded into the
        // failure counts.
        try
        {
            // Only ids confirmed gone are marked deleted, so artifacts left in place keep live
            // records and are planned again later; every expired run id of the plan is passed on
            // to the run update.
            _database.MarkArtifactsDeleted(deleted);
            _database.MarkRunsPrunedWhereEmpty(plan.ExpiredRunIds);
        }
        catch (Exception ex)
        {
            result.HistoryUpdated = false;
            _logger.Error("Cleanup completed but its history could not be updated.", ex);
        }
    }

    /// <summary>Current FTP destination identities.</summary>
    private HashSet<string> CurrentFtpFingerprints(AgentConfiguration configuration)
    {
        // Ordinal comparison means a stored fingerprint must match exactly. When FTP is not
        // configured the set stays empty, and every FTP artifact becomes unverified.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        if (!configuration.Document.Ftp.IsConfigured) return identities;
        foreach (var job in configuration.Jobs)
        {
            try { identities.Add(FtpBackupDestination.CreateDestinationFingerprint(_settingsProvider.BuildJobSettings(configuration, job))); }
            // A job under a different transfer backend has no FTP destination to fingerprint.
            catch (InvalidOperationException) { }
        }
        return identities;
    }

    /// <summary>
    /// Destination identities the current configuration can produce: the configured
    /// destination (a mirror exists even before its first job runs), plus the identity
    /// of every job's effective destination.
    /// </summary>
    private HashSet<string> CurrentS3Fingerprints(AgentConfiguration configuration)
    {
        // If the endpoint is not an absolute HTTPS URI or the bucket is blank, the set stays empty
        // and every S3 artifact becomes unverified. An exception from BuildJobSettings for a job
        // is not caught here and propagates out of planning.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var s3 = configuration.Document.S3;
        // Non-absolute, non-HTTPS, or bucket-less configuration can mint no destination.
        if (!Uri.TryCreate(s3.EndpointUrl, UriKind.Absolute, out var endpointProbe) || endpointProbe.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(s3.BucketName)) return identities;
        identities.Add(S3BackupDestination.CreateDestinationFingerprint(new BackupSettings
        {
            S3EndpointUrl = s3.EndpointUrl,
            S3BucketName = s3.BucketName,
            S3Region = s3.Region,
            S3KeyPrefix = s3.KeyPrefix ?? string.Empty
        }));
        foreach (var job in configuration.Jobs)
        {
            identities.Add(S3BackupDestination.CreateDestinationFingerprint(_settingsProvider.BuildJobSettings(configuration, job)));
        }
        return identities;
    }

    /// <summary>
    /// Both paths are made absolute first, so relative segments are resolved before comparing. The
    /// root loses its trailing separators and gets exactly one back. With root C:\Backups,
    /// C:\Backups\a.zip matches, but C:\BackupsOld\a.zip and the root itself do not. Case is
    /// ignored, and any path error returns false, which leaves the artifact out of the plan.
    /// </summary>
    private static bool IsWithinDestination(string filePath, string destinationRoot)
    {
        try
        {
            var root = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var file = Path.GetFullPath(filePath);
            return file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Rejects blank keys, keys longer than 1024 characters and keys with a "." or ".." segment.
    /// With prefix "backups", "backups/x.zip" passes, while "backupsx/x.zip" and "backups" fail. An
    /// empty prefix accepts any key that passes the first checks, and the prefix test is
    /// case-sensitive.
    /// </summary>
    private static bool IsSafeManagedKey(string key, string prefix)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 1024 || key.Split('/').Any(segment => segment is "." or "..")) return false;
        return string.IsNullOrEmpty(prefix) || key.StartsWith(prefix + "/", StringComparison.Ordinal);
    }

    private static void ValidateRetentionDays(int retentionDays)
    {
        // Bounds are inclusive: 1 and 3650 pass, while 0 and 3651 throw before any configuration
        // is loaded or lock is taken.
        if (retentionDays is < 1 or > 3650) throw new ArgumentOutOfRangeException(nameof(retentionDays), "Retention must be between 1 and 3650 days.");
    }
}

/// <summary>
/// Output of BuildPlan, read by DeleteAsync. Local, S3 and Ftp cannot be replaced, only filled in
/// place.
/// </summary>
public sealed class CleanupPlan
{
    /// <summary>The live runs this pass expired.</summary>
    public List<string> ExpiredRunIds { get; set; } = new();
    public List<ArtifactRecord> Local { get; } = new();
    public List<ArtifactRecord> S3 { get; } = new();
    public List<ArtifactRecord> Ftp { get; } = new();
    /// <summary>
    /// Remote artifacts left out of the plan because their destination or key could not be matched.
    /// </summary>
    public int Unverified { get; set; }
}

/// <summary>
/// Planned totals reported before anything is deleted; S3ObjectCount and S3Bytes also include FTP
/// items.
/// </summary>
public class BackupCleanupPreview
{
    public int RetentionDays { get; set; }
    public DateTime CutoffUtc { get; set; }
    public int LocalFileCount { get; set; }
    public long LocalBytes { get; set; }
    public int S3ObjectCount { get; set; }
    public long S3Bytes { get; set; }
    public int UnverifiedS3ObjectCount { get; set; }
    /// <summary>Live archives of the newest successful run per job that the cut-off protected.</summary>
    public int ProtectedLatestCount { get; set; }
    /// <summary>
    /// Left out of JSON, so the planned artifact records do not appear in serialized previews or
    /// results.
    /// </summary>
    [JsonIgnore]
    internal CleanupPlan Plan { get; set; } = new();
}

/// <summary>
/// Adds actual outcomes to the planned totals; the S3 counters here also include FTP files.
/// </summary>
public sealed class BackupCleanupResult : BackupCleanupPreview
{
    public int LocalDeletedCount { get; set; }
    public long LocalBytesFreed { get; set; }
    public int LocalFailedCount { get; set; }
    public int S3DeletedCount { get; set; }
    public long S3BytesFreed { get; set; }
    public int S3FailedCount { get; set; }
    /// <summary>False when deletions succeeded but their history could not be recorded.</summary>
    public bool HistoryUpdated { get; set; } = true;
}
