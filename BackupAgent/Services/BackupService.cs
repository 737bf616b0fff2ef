/*
 * Runs one backup job from start to finish while holding a shared gate. It validates the settings
 * and resolves the source, which is a folder or file, a SQL Server dump folder, or a shadow-copy
 * view of a folder. It then scans the source and decides whether destinations receive one archive
 * or individual files. Stored history is queried by logical source path, each destination's
 * fingerprint and the encryption flag, so unchanged content can be skipped. Telegram receives the
 * ZIP or the single file; local, S3 and FTP receive either that archive under a stable name or
 * each changed file. Validation errors, failures and cancellation all end as a returned job, saved
 * to history after temporary files are removed unless settings turn cleanup off.
 */
using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;
using BackupAgent.Data;
using BackupAgent.Services.Destinations;
using BackupAgent.Services.Security;
using BackupAgent.Services.Sources;
using System.IO.Compression;
using System.Security.Cryptography;

namespace BackupAgent.Services;

/// <summary>
/// Orchestrates a complete backup job: snapshot, source read, ZIP (or per-file),
/// optional encryption, transfer over the selected destinations, retry, secret
/// redaction, and history.
/// </summary>
public class BackupService : IBackupService
{
    /// <summary>
    /// Optional. Only the Telegram destination uses it, and a run with Telegram enabled fails with
    /// InvalidOperationException when it is null.
    /// </summary>
    private readonly ITelegramService? _telegramService;
    private readonly ILoggerService _logger;
    private readonly BackupDatabase _database;
    /// <summary>
    /// Helper destinations are built once per service with the shared logger. The Telegram
    /// destination and FTP sessions are instead created per use inside a run.
    /// </summary>
    private readonly LocalBackupService _localBackupService;
    private readonly S3BackupDestination _s3BackupDestination;
    private readonly BaleNotificationService _baleNotificationService;

    /// <summary>
    /// Logger and database are mandatory and checked eagerly. The Telegram service may be null when
    /// that destination is never used.
    /// </summary>
    public BackupService(ITelegramService? telegramService, ILoggerService logger, BackupDatabase database)
    {
        _telegramService = telegramService;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _localBackupService = new LocalBackupService(_logger);
        _s3BackupDestination = new S3BackupDestination(_logger);
        _baleNotificationService = new BaleNotificationService(_logger);
    }

    /// <summary>
    /// Entry point without an explicit trigger; the run is recorded with the trigger "Manual".
    /// </summary>
    public Task<BackupJob> ExecuteAsync(BackupSettings settings, CancellationToken cancellationToken = default) =>
        ExecuteAsync(settings, "Manual", cancellationToken);

    /// <summary>
    /// Reports failure or cancellation through the returned job's Status and ErrorMessage instead
    /// of throwing. The finally block always attempts cleanup, an optional Bale report and the
    /// history write, in that order, before releasing the gate.
    /// </summary>
    public async Task<BackupJob> ExecuteAsync(BackupSettings settings, string trigger, CancellationToken cancellationToken = default)
    {
        // The job is built before validation using null-tolerant reads. Even a null settings
        // object therefore yields a job that can be marked Failed and saved.
        var job = new BackupJob
        {
            StartedAt = DateTime.Now,
            Status = BackupJobStatus.Running,
            JobId = settings?.JobId ?? BackupJobDefinition.LegacyJobId,
            JobName = settings?.JobName ?? string.Empty,
            Trigger = trigger,
            Encrypted = settings?.EncryptionEnabled == true
        };

        // Each run gets its own scratch folder under the temp directory, named from the job Id
        // formatted with "N", so ZIPs and encrypted copies of different jobs are kept apart. The
        // folder is only created after validation passes.
        var workDirectory = Path.Combine(Path.GetTempPath(), "BackupAI", job.Id.ToString("N"));
        VolumeShadowCopy? snapshot = null;
        // Starts empty, so the deletion loop in finally does nothing for folder and file sources.
        IReadOnlyList<string> sqlDumps = Array.Empty<string>();
        // Stays null until the source path is resolved; SaveRun falls back to the configured
        // BackupPath in that case.
        string? logicalSource = null;
        // Tracks whether WaitAsync completed, so finally releases the gate only when this run
        // holds it. A cancellation during the wait must not release a slot this run never took.
        var operationGateAcquired = false;

        try
        {
            // The wait happens inside the try, so cancellation while waiting reaches the
            // cancellation catch and still produces a saved Failed job.
            await BackupCleanupOperationGate.Shared.WaitAsync(cancellationToken);
            operationGateAcquired = true;
            // Validation runs inside the try, so a configuration error becomes a Failed job with a
            // redacted message rather than an exception to the caller.
            ValidateSettings(settings);
            Directory.CreateDirectory(workDirectory);

            string readSource;
            // SQL Server sources first dump the selected databases into the staging folder. That
            // folder then becomes the source to scan, exactly like a folder source.
            if (string.Equals(settings.SourceType, "SqlServer", StringComparison.OrdinalIgnoreCase))
            {
                // logicalSource is the user-facing path: it keys the history lookup, names the
                // archive and is saved with the run. readSource is what is actually opened and may
                // be a snapshot path.
                logicalSource = Path.GetFullPath(settings.SqlStagingPath);
                _logger.Info($"Backup started for job '{job.JobName}' (SQL Server).");
                var sqlSource = new SqlServerBackupSource(_logger);
                // The returned dump paths are kept so the finally block can delete each one,
                // because they live in the staging folder rather than in the work folder.
                sqlDumps = await sqlSource.DumpAsync(settings.SqlConnectionString, settings.SqlDatabases, logicalSource, cancellationToken);
                readSource = logicalSource;
            }
            else
            {
                logicalSource = Path.GetFullPath(settings.BackupPath);
                _logger.Info($"Backup started for job '{job.JobName}'. Source: {logicalSource}");
                readSource = logicalSource;
                // A shadow copy is attempted only when enabled and only on Windows. Reading
                // through it gives a point-in-time view of files that may be open or changing.
                if (settings.UseVolumeShadowCopy && OperatingSystem.IsWindows())
                {
                    try
                    {
                        snapshot = VolumeShadowCopy.Create(logicalSource, _logger);
                        readSource = snapshot.MapPath(logicalSource);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Any snapshot failure other than cancellation becomes a job warning and
                        // leaves readSource on the live path, so the backup continues.
                        var note = $"Shadow copy was not available ({ex.GetType().Name}); live files were read instead.";
                        job.Warnings.Add(note);
                        _logger.Warning(note);
                    }
                }
            }

            // Existence is checked on the path actually read, but the error names logicalSource.
            // The user therefore sees their configured path rather than a snapshot path.
            var isDirectorySource = Directory.Exists(readSource);
            if (!isDirectorySource && !File.Exists(readSource))
            {
                throw new FileNotFoundException("Backup file or folder was not found.", logicalSource);
            }

            var files = new List<SourceFile>();
            if (isDirectorySource)
            {
                // The scan applies the exclude patterns and returns files plus warnings for items
                // it could not walk. All warnings go on the job, but only the first 20 are logged
                // to keep the log bounded.
                var scan = SourceWalker.Scan(readSource, new ExcludeMatcher(settings.ExcludePatterns), cancellationToken);
                files = scan.Files;
                job.Warnings.AddRange(scan.Warnings);
                if (scan.ExcludedCount > 0)
                {
                    _logger.Info($"{scan.ExcludedCount:N0} item(s) excluded by filters.");
                }

                foreach (var warning in scan.Warnings.Take(20))
                {
                    _logger.Warning(warning);
                }
            }

            var encrypt = settings.EncryptionEnabled;
            // Per-file destinations apply only to a folder that yielded at least one file. A
            // single file or an empty folder is handled as one archive instead.
            var useFileGranularDestinations = isDirectorySource && files.Count > 0;

            // Prior artifact records let unchanged content reuse its stored copy.
            var localFingerprint = settings.LocalBackupEnabled
                ? LocalBackupDestination.CreateDestinationFingerprint(settings.LocalBackupPath)
                : null;
            // Each enabled destination gets a fingerprint from its own settings, and that
            // fingerprint is passed to the history query. Disabled destinations pass null.
            var s3Fingerprint = settings.S3BackupEnabled
                ? S3BackupDestination.CreateDestinationFingerprint(settings)
                : null;
            var ftpFingerprint = settings.FtpBackupEnabled
                ? FtpBackupDestination.CreateDestinationFingerprint(settings)
                : null;
            // When only Telegram is enabled nothing can be reused, so the history query is skipped
            // and the lookup stays empty.
            var usesStoredCopies = settings.LocalBackupEnabled || settings.S3BackupEnabled || settings.FtpBackupEnabled;
            var lookup = new ArtifactLookup();
            if (usesStoredCopies)
            {
                try
                {
                    // The query combines the logical source, the three destination fingerprints
                    // and the encryption flag. Any exception leaves the empty lookup in place, so
                    // every destination uploads fresh.
                    lookup = _database.LoadArtifactLookup(logicalSource, localFingerprint, s3Fingerprint, encrypt, ftpFingerprint);
                }
                catch (Exception ex)
                {
                    // History is an optimization; a damaged database must never invent data but
                    // losing it only means a fresh (still correct) backup.
                    _logger.Warning("Backup history could not be read (" + ex.GetType().Name + "); destinations will receive a fresh backup.");
                }
            }

            // Archive and object names come from the logical path, not the snapshot path. A name
            // that is empty or whitespace falls back to "backup".
            var logicalName = isDirectorySource
                ? new DirectoryInfo(logicalSource).Name
                : Path.GetFileName(logicalSource);
            if (string.IsNullOrWhiteSpace(logicalName))
            {
                logicalName = "backup";
            }

            string? plainArchive = null;
            if (!isDirectorySource)
            {
                // A single file source is uploaded as-is under its original name.
                plainArchive = readSource;
                // plainArchive points at readSource itself, so nothing is staged in the work
                // folder. When unencrypted, destinations read straight from the source or its
                // snapshot view.
                job.ArchiveKind = "File";
                job.FileName = logicalName;
                job.FileSize = new FileInfo(readSource).Length;
            }
            else if (settings.TelegramBackupEnabled || !useFileGranularDestinations)
            {
                // A ZIP is built when Telegram is enabled, since that destination is only given
                // one file path, or when per-file delivery does not apply. Other destinations may
                // still go per-file in the same run. The timestamp makes each Telegram name
                // distinct, e.g. "Docs_<date>_<time>.zip".
                var zipName = $"{logicalName}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip";
                plainArchive = Path.Combine(workDirectory, zipName);
                _logger.Info($"Creating ZIP ({settings.CompressionLevel})...");
                // CreateZipAsync skips unreadable files and returns them as warnings, so the ZIP
                // can lack files while the job still succeeds.
                var zipWarnings = await CreateZipAsync(files, logicalName, plainArchive, ParseCompressionLevel(settings.CompressionLevel), cancellationToken);
                job.Warnings.AddRange(zipWarnings);

                job.ArchiveKind = "Zip";
                job.FileName = zipName;
                job.FileSize = new FileInfo(plainArchive).Length;
                _logger.Info($"ZIP created: {job.FileSize:N0} bytes.");
            }
            else
            {
                // No archive exists in this branch and plainArchive stays null.
                // PrepareUploadArchiveAsync is not reached: Telegram forces the ZIP branch, and
                // the other destinations use their per-file methods. FileSize is the sum of the
                // scanned file lengths.
                job.ArchiveKind = "Files";
                job.FileName = logicalName;
                job.FileSize = files.Sum(static file => file.Length);
            }

            // The whole-content fingerprint lets archive destinations reuse an unchanged copy; calculating
            // it for every per-file destination would needlessly read the source twice.
            if (usesStoredCopies && !useFileGranularDestinations)
            {
                try
                {
                    // A folder gets the combined path-and-content hash and a single file gets its
                    // SHA-256. If hashing fails, SourceFingerprint stays null, so the archive
                    // destinations below skip reuse and upload fresh.
                    job.SourceFingerprint = isDirectorySource
                        ? await ComputeFilesFingerprintAsync(files, cancellationToken)
                        : await ComputeFileFingerprintAsync(readSource, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.Warning("Source fingerprint could not be calculated (" + ex.GetType().Name + "); a fresh backup will be attempted.");
                }
            }

            string? uploadArchive = null;
            string? uploadName = null;
            // Builds the upload artifact lazily and at most once, caching its path and name in the
            // enclosing locals. Telegram, local, S3 and FTP therefore share one encrypted file
            // instead of encrypting repeatedly. It is only called when plainArchive is set.
            async Task<(string Path, string Name)> PrepareUploadArchiveAsync()
            {
                if (uploadArchive is not null)
                {
                    return (uploadArchive, uploadName!);
                }

                if (encrypt)
                {
                    // The encrypted copy uses the display name plus ".enc", e.g.
                    // "Docs_<timestamp>.zip.enc". It is written into the work folder, so cleanup
                    // removes it.
                    uploadName = job.FileName + ".enc";
                    uploadArchive = Path.Combine(workDirectory, uploadName);
                    _logger.Info("Encrypting archive...");
                    await BackupEncryption.EncryptFileAsync(plainArchive!, uploadArchive, settings.EncryptionPassword, cancellationToken);
                }
                else
                {
                    // Unencrypted uploads use plainArchive directly, which for a single-file
                    // source is the source file itself.
                    uploadArchive = plainArchive!;
                    uploadName = job.FileName;
                }

                return (uploadArchive, uploadName!);
            }

            // Archive destinations store under a name that does not change between runs. For
            // example, folder "Docs" with encryption gives "Docs.zip.enc", and file "report.pdf"
            // without it gives "report.pdf". Telegram instead receives the timestamped upload
            // name.
            string ObjectBaseName() =>
                (job.ArchiveKind == "Zip" ? logicalName + ".zip" : logicalName) + (encrypt ? ".enc" : string.Empty);

            _logger.Info($"Backup item: {job.FileName}, size: {job.FileSize:N0} bytes, encrypted: {encrypt}, " +
                         $"destinations: Telegram={settings.TelegramBackupEnabled}, Local={settings.LocalBackupEnabled}, S3={settings.S3BackupEnabled}, FTP={settings.FtpBackupEnabled}");

            if (settings.TelegramBackupEnabled)
            {
                // Each destination checks for cancellation before starting, so a cancel between
                // destinations stops the run before the next upload begins.
                cancellationToken.ThrowIfCancellationRequested();
                // A missing Telegram service throws here. The whole job then fails through the
                // general catch, rather than recording a failed Telegram destination.
                if (_telegramService is null)
                {
                    throw new InvalidOperationException("Telegram service is not available.");
                }

                var (uploadPath, uploadFileName) = await PrepareUploadArchiveAsync();
                var telegramResult = await new TelegramBackupDestination(_telegramService, _logger).ExecuteAsync(
                    uploadPath,
                    uploadFileName,
                    settings,
                    encrypt,
                    cancellationToken);

                job.DestinationResults.Add(telegramResult);
                job.RetryCount += telegramResult.RetryCount;
                // The ?? keeps any value already on the job. Telegram runs once per job, so these
                // lines copy the Telegram result's message and file identifiers. ArchiveSha256
                // likewise comes only from the Telegram result.
                job.TelegramMessageId = job.TelegramMessageId ?? telegramResult.TelegramMessageId;
                job.TelegramFileId = job.TelegramFileId ?? telegramResult.TelegramFileId;
                job.TelegramParts.AddRange(telegramResult.TelegramParts);
                job.ArchiveSha256 = telegramResult.ArchiveSha256;

                // A Telegram failure is logged but does not stop the run. The remaining
                // destinations still execute, and SetOverallJobStatus settles the overall status.
                if (!telegramResult.Success)
                {
                    _logger.Warning("Telegram destination failed: " + telegramResult.ErrorMessage);
                }
            }

            // Shared by the local, S3 and FTP per-file passes and keyed by relative path with
            // ordinal comparison. Each source file is hashed once and the hash is reused by every
            // later destination.
            var fingerprintCache = new Dictionary<string, string>(StringComparer.Ordinal);

            if (settings.LocalBackupEnabled)
            {
                cancellationToken.ThrowIfCancellationRequested();
                BackupDestinationResult localResult;
                if (useFileGranularDestinations)
                {
                    // The null-forgiving localFingerprint is non-null here because it was computed
                    // whenever LocalBackupEnabled is true.
                    localResult = await BackupFilesToLocalAsync(files, settings, job, lookup, fingerprintCache, localFingerprint!, workDirectory, cancellationToken);
                    _logger.Info(localResult.SkippedUnchanged
                        ? "Local / Network destination skipped: all source files are unchanged."
                        : $"Local / Network incremental backup: {localResult.FilesUploaded} copied, {localResult.FilesSkipped} unchanged; success={localResult.Success}.");
                }
                else
                {
                    // For archive destinations, the lookup key is the empty relative path, which
                    // stands for the whole source. A local hit is a stored file that still exists
                    // (FindLocal checks the disk); S3 and FTP confirm their stored copy here
                    // before skipping.
                    if (job.SourceFingerprint is not null && lookup.FindLocal(string.Empty, job.SourceFingerprint) is { } reusedLocal)
                    {
                        // The skipped result counts as a success with FilesSkipped 1 and points at
                        // the existing stored file, so the run records the same copy again.
                        localResult = CreateSkippedResult("Local / Network", encrypt);
                        localResult.LocalFilePath = reusedLocal;
                        localResult.LocalDestinationFingerprint = localFingerprint;
                        _logger.Info("Local / Network destination skipped: source content is unchanged and the prior copy exists.");
                    }
                    else
                    {
                        // Only a miss needs a real archive. A hit above avoids encryption entirely
                        // unless an earlier destination already prepared it.
                        var (uploadPath, _) = await PrepareUploadArchiveAsync();
                        localResult = await CopyArchiveToLocalAsync(uploadPath, ObjectBaseName(), settings, localFingerprint!, encrypt, cancellationToken);
                    }
                }

                job.DestinationResults.Add(localResult);
                job.RetryCount += localResult.RetryCount;
            }

            if (settings.S3BackupEnabled)
            {
                cancellationToken.ThrowIfCancellationRequested();
                BackupDestinationResult s3Result;
                if (useFileGranularDestinations)
                {
                    s3Result = await BackupFilesToS3Async(files, settings, job, lookup, fingerprintCache, s3Fingerprint!, workDirectory, cancellationToken);
                    _logger.Info(s3Result.SkippedUnchanged
                        ? "S3 destination skipped: all source files are unchanged."
                        : $"S3 incremental backup: {s3Result.FilesUploaded} uploaded, {s3Result.FilesSkipped} unchanged; success={s3Result.Success}.");
                }
                else
                {
                    // S3 confirms a history hit remotely with ArtifactExistsAsync; if the object
                    // is gone, the code falls through to a fresh upload.
                    string? existingKey = job.SourceFingerprint is not null ? lookup.FindS3(string.Empty, job.SourceFingerprint) : null;
                    if (existingKey is not null && await _s3BackupDestination.ArtifactExistsAsync(existingKey, settings, cancellationToken))
                    {
                        s3Result = CreateSkippedResult("S3-Compatible Cloud", encrypt);
                        s3Result.S3DestinationFingerprint = s3Fingerprint;
                        s3Result.S3ObjectKey = existingKey;
                        _logger.Info("S3 destination skipped: source content is unchanged and the prior object exists.");
                    }
                    else
                    {
                        var (uploadPath, _) = await PrepareUploadArchiveAsync();
                        s3Result = await _s3BackupDestination.ExecuteArchiveAsync(uploadPath, ObjectBaseName(), settings, cancellationToken);
                        // The encryption flag is copied onto the result, so the recorded
                        // destination shows whether the uploaded archive was encrypted.
                        s3Result.Encrypted = encrypt;
                        if (s3Result.Success)
                        {
                            _logger.Info("S3 destination succeeded. Object key: " + s3Result.S3ObjectKey);
                        }
                        else
                        {
                            _logger.Warning("S3 destination failed: " + s3Result.ErrorMessage);
                        }
                    }
                }

                job.DestinationResults.Add(s3Result);
                job.RetryCount += s3Result.RetryCount;
            }

            if (settings.FtpBackupEnabled)
            {
                cancellationToken.ThrowIfCancellationRequested();
                BackupDestinationResult ftpResult;
                if (useFileGranularDestinations)
                {
                    ftpResult = await BackupFilesToFtpAsync(files, settings, job, lookup, fingerprintCache, ftpFingerprint!, workDirectory, cancellationToken);
                    _logger.Info(ftpResult.SkippedUnchanged
                        ? "FTP destination skipped: all source files are unchanged."
                        : $"FTP incremental backup: {ftpResult.FilesUploaded} uploaded, {ftpResult.FilesSkipped} unchanged; success={ftpResult.Success}.");
                }
                else
                {
                    string? existingPath = job.SourceFingerprint is not null ? lookup.FindFtp(string.Empty, job.SourceFingerprint) : null;
                    // The archive path opens a short-lived session just for this existence probe.
                    // The per-file path instead reuses one session for all checks and uploads.
                    if (existingPath is not null && await FtpFileExistsAsync(existingPath, settings, cancellationToken))
                    {
                        ftpResult = CreateSkippedResult(FtpBackupDestination.DestinationName, encrypt);
                        ftpResult.FtpDestinationFingerprint = ftpFingerprint;
                        ftpResult.FtpRemotePath = existingPath;
                        _logger.Info("FTP destination skipped: source content is unchanged and the prior file exists.");
                    }
                    else
                    {
                        var (uploadPath, _) = await PrepareUploadArchiveAsync();
                        ftpResult = await FtpBackupDestination.ExecuteArchiveAsync(uploadPath, ObjectBaseName(), settings, _logger, cancellationToken);
                        ftpResult.Encrypted = encrypt;
                        if (ftpResult.Success)
                        {
                            _logger.Info("FTP destination succeeded: " + ftpResult.FtpRemotePath);
                        }
                        else
                        {
                            _logger.Warning("FTP destination failed: " + ftpResult.ErrorMessage);
                        }
                    }
                }

                job.DestinationResults.Add(ftpResult);
                job.RetryCount += ftpResult.RetryCount;
            }

            // Validation already requires an enabled destination. This guard also keeps
            // SetOverallJobStatus from reporting Success for an empty list, where zero successes
            // would equal zero results.
            if (job.DestinationResults.Count == 0)
            {
                throw new InvalidOperationException("No backup destination is enabled.");
            }

            // Status comes from the destination results, so a run where some destinations failed
            // still returns normally as PartialSuccess or Failed.
            SetOverallJobStatus(job);
            job.CompletedAt = DateTime.Now;
            _logger.Info($"Backup finished. Job: {job.JobName}, Status: {job.Status}, File: {job.FileName}, " +
                         $"Size: {job.FileSize:N0} bytes, RetryCount: {job.RetryCount}, " +
                         $"Duration: {(job.CompletedAt.Value - job.StartedAt).TotalSeconds:0.##} sec");
            return job;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not rethrown. The job is returned as Failed with a fixed message,
            // and the finally block still cleans up and saves it.
            job.Status = BackupJobStatus.Failed;
            job.CompletedAt = DateTime.Now;
            job.ErrorMessage = "Backup was cancelled.";
            _logger.Warning("Backup cancelled.");
            return job;
        }
        catch (Exception ex)
        {
            job.Status = BackupJobStatus.Failed;
            job.CompletedAt = DateTime.Now;
            // The stored message goes through RedactSecrets, which masks the configured token,
            // passwords and secret key. The logger still receives the full exception.
            job.ErrorMessage = RedactSecrets(ex.Message, settings);
            _logger.Error("Backup failed.", ex);
            return job;
        }
        finally
        {
            // A snapshot is only ever created on Windows, and the platform check keeps the
            // Windows-only Dispose call off other platforms.
            if (OperatingSystem.IsWindows())
            {
                snapshot?.Dispose();
            }

            // Cleanup runs unless settings explicitly set it to false; a null settings object
            // still triggers it. Dump deletions are logged by name because quiet is false.
            if (settings?.DeleteTemporaryFiles != false)
            {
                TryDeleteDirectory(workDirectory);
                foreach (var dump in sqlDumps)
                {
                    TryDeleteFile(dump, quiet: false);
                }
            }

            // The report is sent after cleanup but before SaveRun, so the sent flag and any error
            // are stored with the run. Failures here are caught so they cannot replace the job
            // result.
            if (settings?.BaleNotificationsEnabled == true)
            {
                try
                {
                    var (sent, error) = await _baleNotificationService.SendBackupReportAsync(job, settings);
                    job.BaleNotificationSent = sent;
                    job.BaleNotificationError = error;
                }
                catch (Exception ex)
                {
                    job.BaleNotificationSent = false;
                    job.BaleNotificationError = "ارسال گزارش به بله ناموفق بود.";
                    _logger.Warning("Bale notification failed (" + ex.GetType().Name + ").");
                }
            }

            try
            {
                // If the run failed before logicalSource was resolved, the raw configured
                // BackupPath is recorded instead. A failed history write is only logged.
                _database.SaveRun(job, logicalSource ?? settings?.BackupPath);
            }
            catch (Exception ex)
            {
                _logger.Error("Could not save backup history.", ex);
            }

            // Released last, so cleanup, notification and the history write all happen while this
            // run still holds the gate.
            if (operationGateAcquired)
            {
                BackupCleanupOperationGate.Shared.Release();
            }
        }
    }

    /// <summary>Compresses the source preserving its top-level folder as the ZIP root.</summary>
    internal static async Task<List<string>> CreateZipAsync(
        IReadOnlyList<SourceFile> files,
        string baseDirectoryName,
        string zipPath,
        CompressionLevel level,
        CancellationToken cancellationToken)
    {
        // Collects one message per file that could not be opened; the caller appends them to the
        // job warnings.
        var warnings = new List<string>();
        // CreateNew throws if the target already exists, so an existing ZIP is never overwritten
        // or appended to. The 1 MB buffer matches the copy buffer below.
        await using var zipStream = new FileStream(
            zipPath,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 1024 * 1024,
            FileOptions.Asynchronous);
        // Entry names are encoded as UTF-8. The archive is declared after the stream, so it is
        // disposed first and writes the central directory before the file stream closes.
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: false, System.Text.Encoding.UTF8);

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FileStream source;
            try
            {
                // An IO or access failure on open skips only that file with a warning. Any other
                // exception aborts the whole ZIP and, through the caller, the job.
                source = BackupEncryption.OpenSourceForRead(file.FullPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"File could not be read and was skipped ({ex.GetType().Name}): {file.RelativePath}");
                continue;
            }

            await using (source)
            {
                // Entry names join the top-level folder name and the relative path, e.g. "Docs"
                // and "sub/a.txt" give "Docs/sub/a.txt", so extraction recreates the folder.
                // Entries are created only after the file opened, so skipped files leave no empty
                // entry.
                var entry = archive.CreateEntry(baseDirectoryName + "/" + file.RelativePath, level);
                try
                {
                    // Preserve the file's last-write time for faithful restores.
                    var modified = File.GetLastWriteTime(file.FullPath);
                    // ZIP timestamps can only hold years 1980 to 2107, and LastWriteTime rejects
                    // values outside that range. Such files keep the entry's default time.
                    if (modified.Year >= 1980 && modified.Year <= 2107)
                    {
                        entry.LastWriteTime = modified;
                    }
                }
                catch
                {
                    // Timestamp preservation is best-effort; a locked attribute is not fatal.
                }

                await using var destination = entry.Open();
                // If cancellation interrupts the copy, a partial ZIP is left in the work folder;
                // ExecuteAsync deletes that folder in finally when cleanup is enabled.
                await source.CopyToAsync(destination, bufferSize: 1024 * 1024, cancellationToken);
            }
        }

        return warnings;
    }

    /// <summary>
    /// Parses CompressionLevel names case-insensitively, e.g. "optimal" gives Optimal. Null, empty
    /// or unrecognised text falls back to Fastest.
    /// </summary>
    internal static CompressionLevel ParseCompressionLevel(string value) =>
        Enum.TryParse<CompressionLevel>(value, ignoreCase: true, out var level)
            ? level
            : CompressionLevel.Fastest;

    /// <summary>
    /// Copies the prepared archive into the local folder under the given stable name, counting
    /// retries through the onRetry callback. Failures other than cancellation become an
    /// unsuccessful result; cancellation is rethrown so the whole job is reported as cancelled.
    /// </summary>
    private async Task<BackupDestinationResult> CopyArchiveToLocalAsync(
        string path,
        string name,
        BackupSettings settings,
        string localFingerprint,
        bool encrypted,
        CancellationToken cancellationToken)
    {
        var result = new BackupDestinationResult
        {
            DestinationName = "Local / Network",
            StartedAt = DateTime.Now,
            LocalDestinationFingerprint = localFingerprint,
            Encrypted = encrypted
        };

        var retries = 0;

        try
        {
            _logger.Info("Executing Local / Network destination...");
            result.LocalFilePath = await _localBackupService.CopyAsync(
                path,
                settings.LocalBackupPath,
                settings.MaxRetryCount,
                cancellationToken,
                onRetry: () => retries++,
                targetFileName: name);

            // The recorded size is that of the file actually copied, which is the encrypted copy
            // when encryption is on.
            result.ArtifactSizeBytes = new FileInfo(path).Length;
            result.Success = true;
            _logger.Info("Local destination succeeded: " + result.LocalFilePath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            _logger.Warning("Local destination failed: " + ex.Message);
        }

        // Retries are recorded whether the copy succeeded or failed, because the callback count
        // survives the exception.
        result.RetryCount = retries;
        result.CompletedAt = DateTime.Now;
        return result;
    }

    /// <summary>Copies each changed source file to the local backup folder (incremental).</summary>
    private async Task<BackupDestinationResult> BackupFilesToLocalAsync(
        IReadOnlyList<SourceFile> files,
        BackupSettings settings,
        BackupJob job,
        ArtifactLookup lookup,
        Dictionary<string, string> fingerprintCache,
        string localFingerprint,
        string workDirectory,
        CancellationToken cancellationToken)
    {
        // A single result summarises the whole folder. Per-file outcomes, both reused and copied,
        // are appended to job.FileArtifacts for the history record.
        var result = new BackupDestinationResult
        {
            DestinationName = "Local / Network",
            StartedAt = DateTime.Now,
            LocalDestinationFingerprint = localFingerprint,
            Encrypted = settings.EncryptionEnabled
        };

        // These two flags decide the final result. For example, 10 files all reused give Success
        // and SkippedUnchanged, while 9 copied and 1 failed give Success false.
        var anyUploaded = false;
        var allSucceeded = true;

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Uses the shared cache, so a file already hashed for another destination is not
                // read again.
                var fingerprint = await GetFingerprintAsync(file, fingerprintCache, cancellationToken);

                // A file found in history under the same relative path and content hash is reused,
                // not copied again; FindLocal returns only a stored copy that still exists.
                if (lookup.FindLocal(file.RelativePath, fingerprint) is { } existingPath)
                {
                    result.FilesSkipped++;
                    // The reused copy is still recorded, marked with ReusedExisting, so the run's
                    // artifacts list every file, not only the ones copied.
                    job.FileArtifacts.Add(new BackupFileArtifactResult
                    {
                        SourceRelativePath = file.RelativePath,
                        SourceFingerprint = fingerprint,
                        SizeBytes = file.Length,
                        LocalDestinationFingerprint = localFingerprint,
                        LocalFilePath = existingPath,
                        ReusedExisting = true,
                        Encrypted = settings.EncryptionEnabled
                    });
                    continue;
                }

                var retries = 0;
                string storedPath;
                if (settings.EncryptionEnabled)
                {
                    // Each file is encrypted to a uniquely named temporary file in the work folder
                    // and copied under its own name plus ".enc". The temporary file is deleted in
                    // finally whether or not the copy succeeded.
                    var encryptedPath = await EncryptToWorkAsync(file.FullPath, workDirectory, settings, cancellationToken);
                    try
                    {
                        storedPath = await _localBackupService.CopyAsync(
                            encryptedPath,
                            settings.LocalBackupPath,
                            settings.MaxRetryCount,
                            cancellationToken,
                            onRetry: () => retries++,
                            sourceRelativePath: file.RelativePath,
                            targetFileName: Path.GetFileName(file.RelativePath) + ".enc");
                    }
                    finally
                    {
                        TryDeleteFile(encryptedPath, quiet: true);
                    }
                }
                else
                {
                    // Unencrypted files are copied straight from the source path, keeping their
                    // own file name, with the relative path passed alongside.
                    storedPath = await _localBackupService.CopyAsync(
                        file.FullPath,
                        settings.LocalBackupPath,
                        settings.MaxRetryCount,
                        cancellationToken,
                        onRetry: () => retries++,
                        sourceRelativePath: file.RelativePath,
                        targetFileName: Path.GetFileName(file.RelativePath));
                }

                // Each file's retry count is added to the destination total.
                result.RetryCount += retries;
                job.FileArtifacts.Add(new BackupFileArtifactResult
                {
                    SourceRelativePath = file.RelativePath,
                    SourceFingerprint = fingerprint,
                    SizeBytes = file.Length,
                    LocalDestinationFingerprint = localFingerprint,
                    LocalFilePath = storedPath,
                    Encrypted = settings.EncryptionEnabled
                });
                anyUploaded = true;
                result.FilesUploaded++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A failing file does not stop the loop. Only the first error text is kept on the
                // result, but every failure is logged with its relative path.
                allSucceeded = false;
                result.ErrorMessage ??= "One or more local files failed (" + ex.GetType().Name + ").";
                _logger.Warning("A local source file could not be backed up (" + ex.GetType().Name + "): " + file.RelativePath);
            }
        }

        result.Success = allSucceeded;
        result.SkippedUnchanged = allSucceeded && !anyUploaded;
        result.CompletedAt = DateTime.Now;
        return result;
    }

    /// <summary>Uploads each changed source file to S3 (incremental).</summary>
    private async Task<BackupDestinationResult> BackupFilesToS3Async(
        IReadOnlyList<SourceFile> files,
        BackupSettings settings,
        BackupJob job,
        ArtifactLookup lookup,
        Dictionary<string, string> fingerprintCache,
        string s3Fingerprint,
        string workDirectory,
        CancellationToken cancellationToken)
    {
        // Same flow as the local pass, except that a stored object is verified remotely before
        // reuse and an upload returns a result rather than a path.
        var result = new BackupDestinationResult
        {
            DestinationName = "S3-Compatible Cloud",
            StartedAt = DateTime.Now,
            S3DestinationFingerprint = s3Fingerprint,
            Encrypted = settings.EncryptionEnabled
        };

        var anyUploaded = false;
        var allSucceeded = true;

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var fingerprint = await GetFingerprintAsync(file, fingerprintCache, cancellationToken);

                var existingKey = lookup.FindS3(file.RelativePath, fingerprint);
                // A history hit counts only if ArtifactExistsAsync confirms the object, so an
                // object deleted from the bucket is uploaded again.
                if (existingKey is not null && await _s3BackupDestination.ArtifactExistsAsync(existingKey, settings, cancellationToken))
                {
                    result.FilesSkipped++;
                    job.FileArtifacts.Add(new BackupFileArtifactResult
                    {
                        SourceRelativePath = file.RelativePath,
                        SourceFingerprint = fingerprint,
                        SizeBytes = file.Length,
                        S3DestinationFingerprint = s3Fingerprint,
                        S3ObjectKey = existingKey,
                        ReusedExisting = true,
                        Encrypted = settings.EncryptionEnabled
                    });
                    continue;
                }

                BackupDestinationResult uploadResult;
                if (settings.EncryptionEnabled)
                {
                    var encryptedPath = await EncryptToWorkAsync(file.FullPath, workDirectory, settings, cancellationToken);
                    try
                    {
                        // Encrypted files are stored under their relative path plus ".enc", e.g.
                        // "sub/a.txt.enc". The temporary copy is deleted afterwards in every case.
                        uploadResult = await _s3BackupDestination.ExecuteFileAsync(encryptedPath, file.RelativePath + ".enc", settings, cancellationToken);
                    }
                    finally
                    {
                        TryDeleteFile(encryptedPath, quiet: true);
                    }
                }
                else
                {
                    uploadResult = await _s3BackupDestination.ExecuteFileAsync(file.FullPath, file.RelativePath, settings, cancellationToken);
                }

                result.RetryCount += uploadResult.RetryCount;
                // An upload that reports failure, or success without an object key, counts as a
                // failed file without throwing; without a key there is nothing to record as the
                // stored object.
                if (!uploadResult.Success || string.IsNullOrWhiteSpace(uploadResult.S3ObjectKey))
                {
                    allSucceeded = false;
                    // Keeps the first error, preferring the destination's own message over the
                    // generic text.
                    result.ErrorMessage ??= uploadResult.ErrorMessage ?? "One or more S3 files failed.";
                    continue;
                }

                job.FileArtifacts.Add(new BackupFileArtifactResult
                {
                    SourceRelativePath = file.RelativePath,
                    SourceFingerprint = fingerprint,
                    SizeBytes = file.Length,
                    S3DestinationFingerprint = s3Fingerprint,
                    S3ObjectKey = uploadResult.S3ObjectKey,
                    Encrypted = settings.EncryptionEnabled
                });
                anyUploaded = true;
                result.FilesUploaded++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                allSucceeded = false;
                result.ErrorMessage ??= "One or more S3 files failed (" + ex.GetType().Name + ").";
                _logger.Warning("An S3 source file could not be backed up (" + ex.GetType().Name + "): " + file.RelativePath);
            }
        }

        result.Success = allSucceeded;
        result.SkippedUnchanged = allSucceeded && !anyUploaded;
        result.CompletedAt = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Opens a throwaway session for a single existence check and disposes it before returning.
    /// </summary>
    private async Task<bool> FtpFileExistsAsync(string remotePath, BackupSettings settings, CancellationToken cancellationToken)
    {
        await using var session = new FtpUploadSession(settings, _logger);
        return await session.ExistsAsync(remotePath, cancellationToken);
    }

    private async Task<BackupDestinationResult> BackupFilesToFtpAsync(
        IReadOnlyList<SourceFile> files,
        BackupSettings settings,
        BackupJob job,
        ArtifactLookup lookup,
        Dictionary<string, string> fingerprintCache,
        string ftpFingerprint,
        string workDirectory,
        CancellationToken cancellationToken)
    {
        var result = new BackupDestinationResult
        {
            DestinationName = FtpBackupDestination.DestinationName,
            StartedAt = DateTime.Now,
            FtpDestinationFingerprint = ftpFingerprint,
            Encrypted = settings.EncryptionEnabled
        };

        var anyUploaded = false;
        var allSucceeded = true;

        // One session serves every check and upload for the folder. If the session cannot be
        // constructed, the method returns at once with only an error message and completion time,
        // without touching any file.
        FtpUploadSession session;
        try
        {
            session = new FtpUploadSession(settings, _logger);
        }
        catch (Exception ex)
        {
            result.ErrorMessage = $"FTP is not configured correctly ({ex.GetType().Name}: {ex.Message}).";
            result.CompletedAt = DateTime.Now;
            return result;
        }

        // The session is disposed after the loop, also when cancellation or another exception
        // escapes it.
        await using (session)
        {
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var fingerprint = await GetFingerprintAsync(file, fingerprintCache, cancellationToken);

                    var existingPath = lookup.FindFtp(file.RelativePath, fingerprint);
                    // Reuse requires the stored path from history to still exist on the server.
                    if (existingPath is not null && await session.ExistsAsync(existingPath, cancellationToken))
                    {
                        result.FilesSkipped++;
                        job.FileArtifacts.Add(new BackupFileArtifactResult
                        {
                            SourceRelativePath = file.RelativePath,
                            SourceFingerprint = fingerprint,
                            SizeBytes = file.Length,
                            FtpDestinationFingerprint = ftpFingerprint,
                            FtpRemotePath = existingPath,
                            ReusedExisting = true,
                            Encrypted = settings.EncryptionEnabled
                        });
                        continue;
                    }

                    // The remote layout mirrors the source's relative paths.
                    var remotePath = file.RelativePath;
                    (string RemotePath, int Retries) uploadResult;
                    // Encrypted uploads add ".enc" to the mirrored path. UploadAsync returns the
                    // remote path it actually used, and that is what the artifact records.
                    if (settings.EncryptionEnabled)
                    {
                        var encryptedPath = await EncryptToWorkAsync(file.FullPath, workDirectory, settings, cancellationToken);
                        try
                        {
                            uploadResult = await session.UploadAsync(encryptedPath, remotePath + ".enc", cancellationToken);
                        }
                        finally
                        {
                            TryDeleteFile(encryptedPath, quiet: true);
                        }
                    }
                    else
                    {
                        uploadResult = await session.UploadAsync(file.FullPath, remotePath, cancellationToken);
                    }

                    result.RetryCount += uploadResult.Retries;
                    job.FileArtifacts.Add(new BackupFileArtifactResult
                    {
                        SourceRelativePath = file.RelativePath,
                        SourceFingerprint = fingerprint,
                        SizeBytes = file.Length,
                        FtpDestinationFingerprint = ftpFingerprint,
                        FtpRemotePath = uploadResult.RemotePath,
                        Encrypted = settings.EncryptionEnabled
                    });
                    anyUploaded = true;
                    result.FilesUploaded++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    allSucceeded = false;
                    // The error text includes the exception message filtered through
                    // FtpBackupDestination.SafeMessage, whereas the local and S3 passes keep only
                    // the exception type.
                    result.ErrorMessage ??= $"One or more FTP files failed ({ex.GetType().Name}: {FtpBackupDestination.SafeMessage(ex, settings)}).";
                    _logger.Warning("An FTP source file could not be backed up (" + ex.GetType().Name + "): " + file.RelativePath);
                }
            }
        }

        result.Success = allSucceeded;
        result.SkippedUnchanged = allSucceeded && !anyUploaded;
        result.CompletedAt = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Encrypts one source file into the work folder under a random GUID name, so files sharing a
    /// name in different source folders cannot clash. The caller deletes the result.
    /// </summary>
    private static async Task<string> EncryptToWorkAsync(
        string sourcePath,
        string workDirectory,
        BackupSettings settings,
        CancellationToken cancellationToken)
    {
        var target = Path.Combine(workDirectory, Guid.NewGuid().ToString("N") + ".enc");
        await BackupEncryption.EncryptFileAsync(sourcePath, target, settings.EncryptionPassword, cancellationToken);
        return target;
    }

    /// <summary>
    /// Builds a successful result for an archive destination that reused its prior copy. Start and
    /// end share one timestamp, and FilesSkipped is 1 for the single archive.
    /// </summary>
    private static BackupDestinationResult CreateSkippedResult(string destinationName, bool encrypted)
    {
        var now = DateTime.Now;
        return new BackupDestinationResult
        {
            DestinationName = destinationName,
            Success = true,
            StartedAt = now,
            CompletedAt = now,
            SkippedUnchanged = true,
            FilesSkipped = 1,
            Encrypted = encrypted
        };
    }

    /// <summary>
    /// Derives the job status from the destination results. All successful gives Success and clears
    /// ErrorMessage; some successful gives PartialSuccess; none gives Failed. Skipped destinations
    /// count as successes because their Success is true.
    /// </summary>
    private void SetOverallJobStatus(BackupJob job)
    {
        var results = job.DestinationResults;
        var successCount = results.Count(static result => result.Success);
        var failureResults = results.Where(static result => !result.Success).ToList();

        if (successCount == results.Count)
        {
            job.Status = BackupJobStatus.Success;
            job.ErrorMessage = null;
        }
        else
        {
            job.Status = successCount > 0 ? BackupJobStatus.PartialSuccess : BackupJobStatus.Failed;
            // Failing destinations are joined one per line, e.g. local fine and S3 failing gives
            // "S3-Compatible Cloud: <error>".
            job.ErrorMessage = string.Join(Environment.NewLine, failureResults.Select(static result => result.DestinationName + ": " + result.ErrorMessage));
        }

        _logger.Info($"Destination summary: {successCount}/{results.Count} succeeded.");
        foreach (var result in results)
        {
            _logger.Info($"Destination '{result.DestinationName}': {(result.SkippedUnchanged ? "Skipped (unchanged)" : result.Success ? "Success" : "Failed")}");
        }
    }

    /// <summary>
    /// Returns the cached hex hash for the relative path if present; otherwise it hashes the file
    /// and stores the value. The cache lives only for one run, so nothing stale carries over.
    /// </summary>
    private static async Task<string> GetFingerprintAsync(
        SourceFile file,
        Dictionary<string, string> cache,
        CancellationToken cancellationToken)
    {
        if (cache.TryGetValue(file.RelativePath, out var cached))
        {
            return cached;
        }

        var fingerprint = await ComputeFileFingerprintAsync(file.FullPath, cancellationToken);
        cache[file.RelativePath] = fingerprint;
        return fingerprint;
    }

    /// <summary>
    /// Hashes the whole file with SHA-256 and returns 64 uppercase hex characters. The file is
    /// opened through BackupEncryption.OpenSourceForRead, like every other source read here.
    /// </summary>
    internal static async Task<string> ComputeFileFingerprintAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = BackupEncryption.OpenSourceForRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Combines all files into one SHA-256. For each file it appends the path length as 4 bytes,
    /// the UTF-8 path, then the file's own 32-byte hash. The length prefix fixes where each path
    /// ends, so renaming, reordering or editing any file changes the result. File order is the scan
    /// order; an empty list hashes no input.
    /// </summary>
    internal static async Task<string> ComputeFilesFingerprintAsync(IReadOnlyList<SourceFile> files, CancellationToken cancellationToken)
    {
        using var combined = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pathBytes = System.Text.Encoding.UTF8.GetBytes(file.RelativePath);
            combined.AppendData(BitConverter.GetBytes(pathBytes.Length));
            combined.AppendData(pathBytes);
            await using var stream = BackupEncryption.OpenSourceForRead(file.FullPath);
            combined.AppendData(await SHA256.HashDataAsync(stream, cancellationToken));
        }

        return Convert.ToHexString(combined.GetHashAndReset());
    }

    /// <summary>
    /// Deletes a temporary file if present and never throws. quiet suppresses the success log for
    /// per-file encrypted temporary files, while failures are always logged.
    /// </summary>
    private void TryDeleteFile(string filePath, bool quiet = false)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                if (!quiet)
                {
                    _logger.Info("Temporary file deleted: " + Path.GetFileName(filePath));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Could not delete temporary file " + Path.GetFileName(filePath) + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Recursively removes the work folder. A failure is logged with only the exception type and
    /// does not affect the job result.
    /// </summary>
    private void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Could not delete temporary folder (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Replaces each configured secret of at least 4 characters with "[REDACTED]" using ordinal
    /// matching; masking shorter values would also hit ordinary text. Null settings return the
    /// message unchanged.
    /// </summary>
    private static string RedactSecrets(string message, BackupSettings? settings)
    {
        if (settings is null)
        {
            return message;
        }

        var secrets = new[]
        {
            settings.BotToken,
            settings.EncryptionPassword,
            settings.S3SecretAccessKey,
            settings.FtpPassword,
            settings.Proxy?.Password
        };

        foreach (var secret in secrets)
        {
            if (!string.IsNullOrEmpty(secret) && secret.Length >= 4)
            {
                message = message.Replace(secret, "[REDACTED]", StringComparison.Ordinal);
            }
        }

        return message;
    }

    /// <summary>
    /// Checks settings before any work: the source first, then destinations, the encryption
    /// password and numeric ranges. The first problem throws, and ExecuteAsync turns it into a
    /// Failed job.
    /// </summary>
    private static void ValidateSettings(BackupSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (string.Equals(settings.SourceType, "SqlServer", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(settings.SqlConnectionString))
            {
                throw new InvalidOperationException("SQL Server connection string is not configured.");
            }

            // The staging path must be rooted because it is resolved with GetFullPath and becomes
            // the source to scan.
            if (string.IsNullOrWhiteSpace(settings.SqlStagingPath) || !Path.IsPathRooted(settings.SqlStagingPath))
            {
                throw new InvalidOperationException("SQL Server staging folder must be an absolute path.");
            }
        }
        else
        {
            if (string.IsNullOrWhiteSpace(settings.BackupPath))
            {
                throw new InvalidOperationException("Backup path is not configured.");
            }

            // Checks the configured path as given. ExecuteAsync checks again later on the path
            // actually read, which may be a snapshot path.
            if (!File.Exists(settings.BackupPath) && !Directory.Exists(settings.BackupPath))
            {
                throw new FileNotFoundException("Backup file or folder was not found.", settings.BackupPath);
            }
        }

        if (!settings.TelegramBackupEnabled && !settings.LocalBackupEnabled && !settings.S3BackupEnabled && !settings.FtpBackupEnabled)
        {
            // When TelegramBlockedByLicense is set, a dedicated message replaces the generic one.
            throw new InvalidOperationException(settings.TelegramBlockedByLicense
                ? "ارسال به تلگرام در دورهٔ آزمایشی غیرفعال است و این کار مقصد دیگری ندارد؛ پوشهٔ محلی، S3 یا FTP را هم انتخاب کنید یا لایسنس بگیرید."
                : "At least one backup destination must be enabled.");
        }

        // Only an empty password is rejected here.
        if (settings.EncryptionEnabled && string.IsNullOrEmpty(settings.EncryptionPassword))
        {
            throw new InvalidOperationException("Encryption is enabled but no encryption password is configured.");
        }

        if (settings.TelegramBackupEnabled)
        {
            if (string.IsNullOrWhiteSpace(settings.TelegramChatId))
            {
                throw new InvalidOperationException("Telegram Chat ID is not configured.");
            }

            if (string.IsNullOrWhiteSpace(settings.BotToken))
            {
                throw new InvalidOperationException("Telegram Bot Token is not configured.");
            }
        }

        if (settings.LocalBackupEnabled)
        {
            if (string.IsNullOrWhiteSpace(settings.LocalBackupPath))
            {
                throw new InvalidOperationException("Local backup destination is not configured.");
            }

            // Rooted paths include drive, mapped-drive and UNC forms. A relative path is rejected
            // rather than resolved against the current directory.
            if (!Path.IsPathRooted(settings.LocalBackupPath))
            {
                throw new InvalidOperationException("Local backup destination must be an absolute local, mapped-drive, or UNC path.");
            }
        }

        if (settings.S3BackupEnabled)
        {
            // Only absolute https endpoints pass; an http or relative URL is rejected.
            if (!Uri.TryCreate(settings.S3EndpointUrl, UriKind.Absolute, out var endpointUri) || endpointUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("S3 endpoint must be an absolute HTTPS URL.");
            }

            if (string.IsNullOrWhiteSpace(settings.S3BucketName))
            {
                throw new InvalidOperationException("S3 bucket name is not configured.");
            }

            if (string.IsNullOrWhiteSpace(settings.S3AccessKeyId) || string.IsNullOrWhiteSpace(settings.S3SecretAccessKey))
            {
                throw new InvalidOperationException("S3 credentials are not configured.");
            }
        }

        if (settings.FtpBackupEnabled)
        {
            FtpBackupDestination.Validate(settings);
        }

        // The ranges are inclusive: MaxPartSizeMB 1 to 45 (e.g. 0 and 46 fail) and MaxRetryCount 0
        // to 10. Both are checked whichever destinations are enabled.
        if (settings.MaxPartSizeMB <= 0 || settings.MaxPartSizeMB > 45)
        {
            throw new InvalidOperationException("MaxPartSizeMB must be between 1 and 45 MB.");
        }

        if (settings.MaxRetryCount < 0 || settings.MaxRetryCount > 10)
        {
            throw new InvalidOperationException("MaxRetryCount must be between 0 and 10.");
        }
    }
}
