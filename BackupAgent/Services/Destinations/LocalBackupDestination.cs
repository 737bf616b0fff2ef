/*
 * Copies a finished backup file into a local or network folder through LocalBackupService and
 * reports the outcome as a BackupDestinationResult. ExecuteAsync checks cancellation and settings,
 * records a fingerprint of the target folder, then hands the copy to CopyAsync with the retry
 * limit and a callback that counts retries. After construction, ExecuteAsync returns a result on
 * every path, including cancellation and errors, instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;

namespace BackupAgent.Services.Destinations;

public class LocalBackupDestination : IBackupDestination
{
    private readonly LocalBackupService _localBackupService;

    public LocalBackupDestination(LocalBackupService localBackupService)
    {
        // A null service fails here at construction rather than at the first backup.
        _localBackupService = localBackupService ?? throw new ArgumentNullException(nameof(localBackupService));
    }

    public string Name => "Local / Network";

    public static string CreateDestinationFingerprint(string destinationPath)
    {
        // Full path, trailing separators removed and upper-cased: "D:\\Backups\\" and
        // "d:\\backups" fingerprint the same.
        var normalized = Path.GetFullPath(destinationPath.Trim())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    /// <summary>
    /// Always true; the LocalBackupEnabled setting is checked inside ExecuteAsync instead.
    /// </summary>
    public bool IsEnabled => true;

    public async Task<BackupDestinationResult> ExecuteAsync(
        string filePath,
        BackupSettings settings,
        CancellationToken cancellationToken = default)
    {
        var result = new BackupDestinationResult
        {
            DestinationName = Name,
            StartedAt = DateTime.Now
        };

        // Declared outside the try so the catch blocks can report how many retries happened before
        // a failure.
        var retryCount = 0;

        try
        {
            // Checked first, so a run cancelled before it starts reports "cancelled" even when the
            // destination is disabled.
            cancellationToken.ThrowIfCancellationRequested();

            // A disabled local destination reports success so it does not fail the overall backup.
            if (!settings.LocalBackupEnabled)
            {
                result.Success = true;
                result.CompletedAt = DateTime.Now;
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.LocalBackupPath))
            {
                throw new InvalidOperationException("Local backup destination is not configured.");
            }

            // Set before the copy, so a failed copy still records which folder was targeted.
            result.LocalDestinationFingerprint = CreateDestinationFingerprint(settings.LocalBackupPath);

            result.LocalFilePath = await _localBackupService.CopyAsync(
                filePath,
                settings.LocalBackupPath,
                settings.MaxRetryCount,
                cancellationToken,
                () =>
                {
                    // The callback only counts; CopyAsync decides when to call it, and the total
                    // becomes RetryCount.
                    retryCount++;
                },
                null,
                null);

            result.RetryCount = retryCount;
            result.Success = true;
            result.CompletedAt = DateTime.Now;

            return result;
        }
        catch (OperationCanceledException)
        {
            result.Success = false;
            result.RetryCount = retryCount;
            result.ErrorMessage = "Local backup was cancelled.";
            result.CompletedAt = DateTime.Now;
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.RetryCount = retryCount;
            // Errors are returned in the result instead of thrown, so one failing destination does
            // not stop the others.
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTime.Now;
            return result;
        }
    }
}
