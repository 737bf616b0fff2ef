/*
 * Copies one file into a local or network directory, retrying on failure. CopyAsync validates its
 * inputs, fails fast when a drive-letter root is not mounted, optionally turns a relative path
 * into a subfolder kept inside the destination, and picks an unused timestamped file name. It then
 * streams the source into a ".partial" sibling and renames it into place, so the final name only
 * appears after a complete copy. A failed attempt deletes the partial file and waits with a
 * doubling delay capped at 30 seconds. The last failure is wrapped with a message from
 * GetDestinationFailureMessage.
 */
using BackupAgent.Core.Interfaces;

namespace BackupAgent.Services;

public class LocalBackupService
{
    private readonly ILoggerService _logger;

    public LocalBackupService(ILoggerService logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns the full path that was written. maxRetryCount counts extra attempts, so 0 means a
    /// single try. onRetry runs before each wait between attempts, never after the final failure.
    /// targetFileName, when set, replaces the source name as the base of the timestamped name.
    /// </summary>
    public async Task<string> CopyAsync(
        string sourceFilePath,
        string destinationDirectory,
        int maxRetryCount,
        CancellationToken cancellationToken = default,
        Action? onRetry = null,
        string? sourceRelativePath = null,
        string? targetFileName = null)
    {
        if (string.IsNullOrWhiteSpace(sourceFilePath))
        {
            throw new ArgumentException("Source file path is empty.", nameof(sourceFilePath));
        }

        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("Source backup file was not found.", sourceFilePath);
        }

        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new ArgumentException("Local backup destination is empty.", nameof(destinationDirectory));
        }

        // Runs before any directory is created, so an unmounted drive letter fails at once with a
        // service-account hint instead of failing inside the retry loop.
        EnsureDestinationIsReachable(destinationDirectory);
        string parentDirectory = destinationDirectory;
        FileInfo sourceFileInfo;
        string destinationFileName;
        // Only the directory part of the relative path is used. For example, "db/main.bak" under
        // D:\Backups gives the parent D:\Backups\db, while the file name still comes from
        // targetFileName or the source.
        if (!string.IsNullOrWhiteSpace(sourceRelativePath))
        {
            // Both separator styles are folded into the platform separator so the "." and ".."
            // check sees every segment.
            string normalized = sourceRelativePath.Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(normalized)
                || normalized.Split(Path.DirectorySeparatorChar)
                    .Any(part => part is "." or ".."))
            {
                throw new ArgumentException(
                    "Source-relative backup path is unsafe.",
                    nameof(sourceRelativePath));
            }

            // Trimming trailing separators lets the prefix check add exactly one. A root of
            // "D:\Backups\" becomes "D:\Backups", so a candidate must start with "D:\Backups\"; a
            // sibling such as "D:\BackupsOld\x" is rejected.
            string destinationRoot = Path.GetFullPath(destinationDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string candidatePath = Path.GetFullPath(Path.Combine(destinationRoot, normalized));
            if (!candidatePath.StartsWith(
                    destinationRoot + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "Source-relative backup path escapes the configured destination.",
                    nameof(sourceRelativePath));
            }

            parentDirectory = Path.GetDirectoryName(candidatePath) ?? destinationDirectory;
        }

        // Directory creation sits outside the retry loop, so a failure here is never retried. Only
        // access errors, and IO errors on UNC paths, are rewrapped with a hint; other IO errors
        // propagate unchanged.
        try
        {
            Directory.CreateDirectory(parentDirectory);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new UnauthorizedAccessException(
                "The Backup Agent service account cannot create or write to '"
                + destinationDirectory
                + "'. Grant that account write permission to the destination.",
                ex);
        }
        catch (IOException ex) when (destinationDirectory.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new IOException(
                "The network destination '"
                + destinationDirectory
                + "' could not be reached by the Backup Agent service account. Verify the server and share and grant the service account access.",
                ex);
        }

        sourceFileInfo = new FileInfo(sourceFilePath);
        // The name is chosen once, before the loop, so every attempt targets the same destination
        // path.
        destinationFileName = BuildUniqueDestinationFileName(
            string.IsNullOrWhiteSpace(targetFileName) ? sourceFileInfo.Name : targetFileName,
            parentDirectory);

        string destinationPath = Path.Combine(parentDirectory, destinationFileName);

        string temporaryPath = destinationPath + ".partial";

        // For example, maxRetryCount 3 gives 4 attempts.
        int totalAttempts = maxRetryCount + 1;

        for (int attempt = 1; attempt <= totalAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                _logger.Info(
                    $"Local backup started. " +
                    $"Source: {sourceFilePath}, " +
                    $"Destination: {destinationPath}, " +
                    $"Attempt: {attempt}/{totalAttempts}");

                // A leftover partial file from an earlier attempt would make FileMode.CreateNew
                // throw, so it is removed first.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }

                // The source is opened with ReadWrite and Delete sharing so it can be read while
                // other processes still hold it open. The temporary file is opened exclusively.
                await using (FileStream sourceStream = new(
                    sourceFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 1024 * 1024,
                    options: FileOptions.SequentialScan))
                await using (FileStream destinationStream = new(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 1024 * 1024,
                    options: FileOptions.SequentialScan))
                {
                    await sourceStream.CopyToAsync(
                        destinationStream,
                        bufferSize: 1024 * 1024,
                        cancellationToken);
                }

                // The move does not overwrite. If a file with this name appeared after the name
                // was chosen, the move throws, which counts as a failed attempt.
                File.Move(temporaryPath, destinationPath);

                _logger.Info($"Local backup completed successfully: {destinationPath}");

                return destinationPath;
            }
            catch (OperationCanceledException)
            {
                TryDeleteTemporaryFile(temporaryPath);
                throw;
            }
            catch (Exception ex)
            {
                TryDeleteTemporaryFile(temporaryPath);

                if (attempt >= totalAttempts)
                {
                    string failureMessage = GetDestinationFailureMessage(destinationDirectory, ex);
                    _logger.Error(
                        $"Local backup failed after {totalAttempts} attempt(s).",
                        ex);

                    throw new Exception(
                        $"{failureMessage} " +
                        $"The copy failed after {totalAttempts} attempt(s).",
                        ex);
                }

                onRetry?.Invoke();
                // The delay doubles per attempt: 2, 4, 8 and 16 seconds, then 30 seconds from
                // attempt 5 onward. Cancelling during the wait throws out of the method, because
                // the delay runs outside the try.
                double retryDelaySeconds = Math.Min(30, Math.Pow(2, attempt));
                _logger.Warning(
                    $"Local backup attempt {attempt} failed. " +
                    $"Error: {ex.Message}");

                _logger.Info(
                    $"Retrying local backup in {retryDelaySeconds:0} seconds...");

                await Task.Delay(
                    TimeSpan.FromSeconds(retryDelaySeconds),
                    cancellationToken);
            }
        }

        // This is reached only when totalAttempts is below 1, i.e. maxRetryCount is negative, so
        // the loop body never runs.
        throw new Exception("Unexpected local backup retry state.");
    }

    /// <summary>
    /// Only roots shaped like "C:\" are checked. UNC, relative and other roots return early without
    /// a drive lookup.
    /// </summary>
    private static void EnsureDestinationIsReachable(string destinationDirectory)
    {
        string? root = Path.GetPathRoot(destinationDirectory);
        if (root is null || root.Length != 3 || !char.IsLetter(root[0]) || root[1] != ':' || root[2] != Path.DirectorySeparatorChar)
        {
            return;
        }

        DriveInfo? drive = DriveInfo.GetDrives()
            .FirstOrDefault(item => string.Equals(item.Name, root, StringComparison.OrdinalIgnoreCase));
        if (drive is null || !drive.IsReady)
        {
            throw new DirectoryNotFoundException(
                $"Drive {root[..2]} is unavailable to the Backup Agent service account. Mapped drives from an interactive Windows session are not automatically available to a Windows service. Use a UNC path (\\\\server\\share) or make the drive available to the service account.");
        }
    }

    /// <summary>
    /// Access errors get a permission hint whatever the path. Other errors get a share hint for UNC
    /// paths, otherwise a generic message.
    /// </summary>
    private static string GetDestinationFailureMessage(string destinationDirectory, Exception exception)
    {
        if (exception is UnauthorizedAccessException)
        {
            return "The Backup Agent service account cannot write to '" + destinationDirectory + "'. Grant that account write permission or choose a destination it can access.";
        }

        return destinationDirectory.StartsWith(@"\\", StringComparison.Ordinal)
            ? "The network destination '" + destinationDirectory + "' is unavailable to the Backup Agent service account. Verify the server and share and grant the service account access."
            : "Failed to copy the backup to '" + destinationDirectory + "'.";
    }

    /// <summary>
    /// The timestamp uses local time to the second. On a collision, _1, _2 and so on are appended:
    /// "db.bak" becomes "db_yyyy-MM-dd_HH-mm-ss.bak", then "db_yyyy-MM-dd_HH-mm-ss_1.bak". Only
    /// final names are checked, not .partial files.
    /// </summary>
    private static string BuildUniqueDestinationFileName(
        string sourceFileName,
        string destinationDirectory)
    {
        string extension = Path.GetExtension(sourceFileName);
        string nameWithoutExtension = Path.GetFileNameWithoutExtension(sourceFileName);

        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        string timestampedBaseName = nameWithoutExtension + "_" + timestamp;
        string fileName = timestampedBaseName + extension;

        int duplicateIndex = 1;

        while (File.Exists(Path.Combine(destinationDirectory, fileName)))
        {
            fileName = $"{timestampedBaseName}_{duplicateIndex}{extension}";
            duplicateIndex++;
        }

        return fileName;
    }

    /// <summary>
    /// Delete errors are logged rather than thrown, so the copy's own exception is the one that
    /// reaches the caller.
    /// </summary>
    private void TryDeleteTemporaryFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(
                $"Could not delete temporary local backup file " +
                $"'{filePath}': {ex.Message}");
        }
    }
}
