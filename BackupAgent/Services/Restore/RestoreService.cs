/*
 * Restores a recorded backup run into an empty folder on a background task and tracks each restore
 * as an in-memory operation that callers poll by ID. Start checks the target and the run,
 * registers the operation, prunes old finished ones and returns at once. RestoreRunAsync works out
 * the password and merges the FTP settings into the S3 settings. It then takes one of three paths:
 * per-file artifacts restored to their relative paths, one archive fetched and handed to
 * RestoreEngine, or Telegram parts downloaded, joined and hash-checked. FetchAsync prefers an
 * existing local copy over S3 and then FTP downloads. All downloads go into a work directory that
 * is deleted at the end.
 */
using System.Collections.Concurrent;
using BackupAgent.Core.Models;
using BackupAgent.Data;
using BackupAgent.Services.Destinations;
using BackupAgent.Services.Security;
using Microsoft.Extensions.Hosting;

namespace BackupAgent.Services.Restore;

/// <summary>
/// Restores a recorded backup run from its recorded storage locations (local copy,
/// S3, FTP or Telegram parts) into an empty target folder.
/// </summary>
public sealed class RestoreService
{
    /// <summary>
    /// Keyed by operation ID. Entries leave only through Start's pruning.
    /// </summary>
    private readonly ConcurrentDictionary<string, RestoreOperation> _operations = new();
    private readonly BackupDatabase _database;
    private readonly RuntimeSettingsProvider _settingsProvider;
    private readonly Core.Interfaces.ILoggerService _logger;
    /// <summary>
    /// Its ApplicationStopping token cancels running restores at shutdown.
    /// </summary>
    private readonly IHostApplicationLifetime _lifetime;

    public RestoreService(
        BackupDatabase database,
        RuntimeSettingsProvider settingsProvider,
        Core.Interfaces.ILoggerService logger,
        IHostApplicationLifetime lifetime)
    {
        _database = database;
        _settingsProvider = settingsProvider;
        _logger = logger;
        _lifetime = lifetime;
    }

    public RestoreOperation? Get(string id)
    {
        // Returns null for unknown or already pruned IDs.
        return _operations.TryGetValue(id, out var operation) ? operation : null;
    }

    /// <summary>
    /// Starts restoring run <paramref name="runId"/> into <paramref name="targetDirectory"/>.
    /// </summary>
    public RestoreOperation Start(string runId, string targetDirectory, string password)
    {
        // Relative paths are rejected, so the target never depends on the current directory.
        if (string.IsNullOrWhiteSpace(targetDirectory) || !Path.IsPathRooted(targetDirectory))
        {
            throw new ArgumentException("Target folder must be an absolute path.", nameof(targetDirectory));
        }
        // A missing folder is accepted and created later. An existing one must contain no files or
        // subfolders.
        if (Directory.Exists(targetDirectory) && Directory.EnumerateFileSystemEntries(targetDirectory).Any())
        {
            throw new InvalidOperationException("Target folder must be empty so no existing file is overwritten.");
        }

        // The run is looked up before anything is registered, so an unknown ID throws to the
        // caller and leaves no entry.
        var run = _database.GetRun(runId) ?? throw new KeyNotFoundException("Backup run was not found.");
        var operation = new RestoreOperation
        {
            RunId = run.Id,
            TargetDirectory = targetDirectory
        };
        // Registered before the task starts, so Get finds it immediately.
        _operations[operation.Id] = operation;

        // Drop finished operations older than 6 hours.
        foreach (var old in _operations.Values.Where(item => item.CompletedAt < DateTime.Now.AddHours(-6)).ToList())
        {
            // Pruning happens only when a new restore starts.
            _operations.TryRemove(old.Id, out _);
        }

        // Fire-and-forget: every exception is caught inside and recorded on the operation, which
        // the caller polls through Get.
        _ = Task.Run(async () =>
        {
            try
            {
                await RestoreRunAsync(run, targetDirectory, password, operation.Progress, _lifetime.ApplicationStopping);
                operation.Status = "Success";
                _logger.Info($"Restore of run {run.Id} finished: {operation.Progress.FilesRestored} file(s).");
            }
            catch (Exception ex)
            {
                operation.Status = "Failed";
                // A shutdown cancellation gets its own message. Other failures keep their
                // exception text.
                operation.Error = ex is OperationCanceledException ? "Restore was cancelled." : ex.Message;
                _logger.Warning($"Restore of run {run.Id} failed ({ex.GetType().Name}).");
            }
            finally
            {
                // Set in both outcomes, and the pruning in Start relies on it.
                operation.CompletedAt = DateTime.Now;
            }
        });

        return operation;
    }

    private async Task RestoreRunAsync(
        RunSummary run,
        string targetDirectory,
        string password,
        RestoreProgress progress,
        CancellationToken cancellationToken)
    {
        var configuration = _settingsProvider.LoadConfiguration();
        // Password precedence is the argument, then the configured EncryptionPassword, then the
        // unprotected stored encrypted password.
        if (string.IsNullOrEmpty(password))
        {
            password = configuration.EncryptionPassword;
        }
        if (string.IsNullOrEmpty(password) && !string.IsNullOrWhiteSpace(configuration.Document.Encryption.PasswordEncrypted))
        {
            password = _settingsProvider.Unprotect(configuration.Document.Encryption.PasswordEncrypted);
        }

        // S3 settings with secrets, plus the FTP connection settings, for downloads.
        var s3Settings = _settingsProvider.LoadCleanupSettings(true);
        var ftpSettings = RuntimeSettingsProvider.FtpConnectionSettings(configuration);
        // The FTP fields are copied onto the S3 settings object, so one BackupSettings serves both
        // S3 and FTP downloads in FetchAsync.
        s3Settings.FtpBackupEnabled = ftpSettings.FtpBackupEnabled;
        s3Settings.FtpHost = ftpSettings.FtpHost;
        s3Settings.FtpPort = ftpSettings.FtpPort;
        s3Settings.FtpUsername = ftpSettings.FtpUsername;
        s3Settings.FtpPassword = ftpSettings.FtpPassword;
        s3Settings.FtpEncryptionMode = ftpSettings.FtpEncryptionMode;
        s3Settings.FtpAcceptAnyCertificate = ftpSettings.FtpAcceptAnyCertificate;

        var artifacts = _database.GetRunArtifacts(run.Id);
        // Creates the target here, because Start allows a folder that does not exist yet.
        Directory.CreateDirectory(targetDirectory);
        // The finally below deletes this directory whichever path returns or throws.
        var work = RestoreEngine.CreateWorkDirectory();
        try
        {
            // Per-file runs: restore each recorded file to its relative path.
            var perFile = artifacts
                .Where(item => item.RelativePath.Length > 0)
                .GroupBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Grouping is case-insensitive, so all recorded copies of one file become candidates
            // for a single target, and "Docs/A.txt" and "docs/a.txt" merge. When any per-file
            // artifact exists, archive artifacts and Telegram parts are ignored.
            if (perFile.Count > 0)
            {
                foreach (var group in perFile)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var target = RestoreEngine.SafeCombine(targetDirectory, group.Key);
                    // Creates parent folders for nested relative paths.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    var (localPath, artifact, temporary) = await FetchAsync(group.ToList(), s3Settings, work, cancellationToken);
                    try
                    {
                        // Decrypts when the artifact is flagged or the file content is recognized
                        // as encrypted. RequirePassword throws only here, so unencrypted files
                        // restore without a password.
                        if (artifact.Encrypted || BackupEncryption.IsEncryptedFile(localPath))
                        {
                            await BackupEncryption.DecryptFileAsync(localPath, target, RequirePassword(password), cancellationToken);
                        }
                        else
                        {
                            // With overwrite off, an existing file at the target raises an
                            // exception instead of being replaced.
                            File.Copy(localPath, target, false);
                        }
                    }
                    finally
                    {
                        // Local copies are left in place; only temporary downloads are deleted.
                        if (temporary)
                        {
                            TryDelete(localPath);
                        }
                    }
                    // Atomic increment of the shared progress counter.
                    Interlocked.Increment(ref progress.FilesRestored);
                    progress.Message = $"Restored {progress.FilesRestored:N0} of {perFile.Count:N0} file(s)...";
                }
                progress.Message = $"Restore finished: {progress.FilesRestored:N0} file(s).";
                return;
            }

            // Archive runs: fetch the archive (local → S3 → FTP) and restore it fully.
            var archiveArtifacts = artifacts.Where(item => item.RelativePath.Length == 0).ToList();
            // Every archive-level artifact is a candidate, and the first reachable copy is used.
            if (archiveArtifacts.Count > 0)
            {
                var (localPath, artifact, temporary) = await FetchAsync(archiveArtifacts, s3Settings, work, cancellationToken);
                await RestoreEngine.RestoreArchiveAsync(
                    localPath,
                    ArchiveName(run, artifact.Encrypted),
                    KindForRestore(run),
                    targetDirectory,
                    password,
                    work,
                    progress,
                    cancellationToken);
                return;
            }

            // Telegram-only runs: download and join the recorded parts.
            var parts = _database.GetTelegramParts(run.Id);
            // Telegram is tried only when the run has no artifacts at all. Parts are handled in
            // the order GetTelegramParts returns them.
            if (parts.Count > 0)
            {
                // All file IDs are checked before any download, so an incomplete record downloads
                // nothing.
                if (parts.Any(part => string.IsNullOrWhiteSpace(part.FileId)))
                {
                    throw new InvalidOperationException("Telegram file IDs were not recorded for this backup.");
                }
                if (string.IsNullOrWhiteSpace(configuration.TelegramBotToken))
                {
                    throw new InvalidOperationException("Telegram bot token is not configured.");
                }
                using var telegram = new TelegramService(configuration.TelegramBotToken, configuration.Proxy);
                var downloaded = new List<string>();
                foreach (var part in parts)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress.Message = $"Downloading part {part.PartNumber}/{parts.Count} from Telegram...";
                    // Part 1 is stored as "part001".
                    var path = Path.Combine(work, $"part{part.PartNumber:000}");
                    await telegram.DownloadFileAsync(part.FileId!, path, cancellationToken);
                    downloaded.Add(path);
                }
                var joined = Path.Combine(work, "archive");
                progress.Message = "Joining and verifying parts...";
                // Per-part hashes are passed in the same order as the downloaded files.
                await RestoreEngine.JoinPartsAsync(downloaded, joined, parts.Select(part => part.Sha256).ToList(), cancellationToken);
                // The whole-archive hash is checked only when one was recorded.
                if (!string.IsNullOrWhiteSpace(run.ArchiveSha256))
                {
                    await RestoreEngine.VerifyShaAsync(joined, run.ArchiveSha256, "The downloaded backup", cancellationToken);
                }
                // The parts are removed once joined, freeing disk space before extraction.
                foreach (var path in downloaded)
                {
                    TryDelete(path);
                }
                await RestoreEngine.RestoreArchiveAsync(
                    joined,
                    ArchiveName(run, run.Encrypted),
                    KindForRestore(run),
                    targetDirectory,
                    password,
                    work,
                    progress,
                    cancellationToken);
                return;
            }

            // Reached only when no artifact or Telegram part exists. The Legacy flag chooses the
            // message.
            throw new InvalidOperationException(run.Legacy
                ? "This backup was made by an older version that did not record enough detail to restore it automatically. Use 'restore from files'."
                : "No stored copy of this backup is available (it may have been removed by cleanup).");
        }
        finally
        {
            RestoreEngine.TryDeleteDirectory(work);
        }
    }

    private static string? KindForRestore(RunSummary run)
    {
        // Only "Zip" and "File" pass through; any other kind becomes null.
        return run.ArchiveKind is "Zip" or "File" ? run.ArchiveKind : null;
    }

    /// <summary>
    /// File name the archive was stored under.
    /// </summary>
    private static string ArchiveName(RunSummary run, bool encrypted)
    {
        // For example, a null FileName with encryption gives "backup.enc", and "db.zip" without
        // encryption stays "db.zip".
        return (run.FileName ?? "backup") + (encrypted ? ".enc" : string.Empty);
    }

    /// <summary>
    /// Returns a local path holding the first reachable copy among the candidate
    /// artifacts (local first, then S3, then FTP); the flag is true when the path is
    /// a temporary download that must be deleted afterwards.
    /// </summary>
    private static async Task<(string Path, RunArtifact Artifact, bool Temporary)> FetchAsync(
        IReadOnlyList<RunArtifact> candidates,
        BackupSettings s3Settings,
        string work,
        CancellationToken cancellationToken)
    {
        // The first local copy that still exists is used in place, with no copy made, and is
        // flagged non-temporary.
        foreach (var item in candidates.Where(item => item.Kind == BackupDatabase.ArtifactKindLocal))
        {
            if (File.Exists(item.Location))
            {
                return (item.Location, item, false);
            }
        }

        // Stays null when no download was attempted, which picks the "not configured" message
        // below.
        Exception? lastError = null;
        foreach (var item in candidates.Where(item => item.Kind == BackupDatabase.ArtifactKindS3))
        {
            // S3 is skipped only when it is disabled and no access key is set. break moves
            // straight on to the FTP candidates.
            if (!s3Settings.S3BackupEnabled && string.IsNullOrWhiteSpace(s3Settings.S3AccessKeyId))
            {
                break;
            }
            // Each attempt gets its own file name inside the work directory.
            var path = Path.Combine(work, Guid.NewGuid().ToString("N"));
            try
            {
                await S3BackupDestination.DownloadAsync(item.Location, s3Settings, path, cancellationToken);
                return (path, item, true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastError = ex;
                // Removes a partial download before the next candidate is tried.
                TryDelete(path);
            }
        }

        foreach (var item in candidates.Where(item => item.Kind == BackupDatabase.ArtifactKindFtp))
        {
            // This flag comes from the FTP settings copied in RestoreRunAsync.
            if (!s3Settings.FtpBackupEnabled)
            {
                break;
            }
            var path = Path.Combine(work, Guid.NewGuid().ToString("N"));
            try
            {
                await FtpBackupDestination.DownloadAsync(item.Location, s3Settings, path, cancellationToken);
                return (path, item, true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastError = ex;
                TryDelete(path);
            }
        }

        // Only the exception type name of the last failure goes into the message.
        throw new InvalidOperationException(lastError is null
            ? "No stored copy of this file is reachable (local copy missing and S3/FTP not configured)."
            : $"The remote copy could not be downloaded ({lastError.GetType().Name}).");
    }

    private static string RequirePassword(string password)
    {
        // A null or empty password throws.
        if (!string.IsNullOrEmpty(password))
        {
            return password;
        }
        throw new InvalidOperationException("This backup is encrypted; enter the encryption password.");
    }

    private static void TryDelete(string path)
    {
        // Delete failures are ignored; the work directory cleanup runs afterwards anyway.
        try { File.Delete(path); } catch { /* best effort */ }
    }
}
