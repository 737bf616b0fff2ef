using System.Text.Json;
using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;
using BackupAgent.Services.Security;

namespace BackupAgent.Services.Destinations;

/// <summary>
/// Sends an archive or file to the Telegram chat as numbered parts of at most MaxPartSizeMB,
/// named "&lt;name&gt;.part001" and on, then a "&lt;name&gt;.manifest.json" with each part's hash and
/// the whole file's, so the parts can be saved from the chat and joined by RestoreEngine.
/// </summary>
public sealed class TelegramBackupDestination
{
    public const string DestinationName = "Telegram";

    private readonly ITelegramService _telegramService;
    private readonly ILoggerService _logger;

    public TelegramBackupDestination(ITelegramService telegramService, ILoggerService logger)
    {
        _telegramService = telegramService;
        _logger = logger;
    }

    public async Task<BackupDestinationResult> ExecuteAsync(string filePath, string fileName, BackupSettings settings, bool encrypted, CancellationToken cancellationToken)
    {
        var result = new BackupDestinationResult { DestinationName = DestinationName, StartedAt = DateTime.Now, Encrypted = encrypted };
        // Parts are cut into a folder of their own, because the uploaded file may be the source
        // file itself, read in place (and so opened the way sources are, while others write it).
        var partFolder = Path.Combine(Path.GetTempPath(), "BackupAI", "telegram-" + Guid.NewGuid().ToString("N"));
        try
        {
            var partSize = (long)settings.MaxPartSizeMB * 1024 * 1024;
            var length = new FileInfo(filePath).Length;
            result.ArtifactSizeBytes = length;
            result.ArchiveSha256 = await BackupService.ComputeFileFingerprintAsync(filePath, cancellationToken);
            // An empty file still gives one (empty) part, so every backup has at least one.
            var count = (int)Math.Max(1, (length + partSize - 1) / partSize);
            var manifest = new TelegramBackupManifest { Sha256 = result.ArchiveSha256 };
            var parts = new List<TelegramPartResult>();
            Directory.CreateDirectory(partFolder);
            await using (var input = BackupEncryption.OpenSourceForRead(filePath))
            {
                for (var number = 1; number <= count; number++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var partName = $"{fileName}.part{number:000}";
                    var partPath = Path.Combine(partFolder, partName);
                    await CopyPartAsync(input, partPath, partSize, cancellationToken);
                    var part = new TelegramPartResult
                    {
                        PartNumber = number,
                        FileName = partName,
                        SizeBytes = new FileInfo(partPath).Length,
                        Sha256 = await BackupService.ComputeFileFingerprintAsync(partPath, cancellationToken)
                    };
                    var sent = await SendWithRetriesAsync(partPath, partName, $"پشتیبان «{settings.JobName}» — بخش {number} از {count}", settings, result, cancellationToken);
                    part.MessageId = sent.MessageId;
                    part.FileId = sent.FileId;
                    parts.Add(part);
                    manifest.Parts.Add(new TelegramBackupManifestPart { Number = number, Sha256 = part.Sha256 });
                    File.Delete(partPath);
                }
            }

            var manifestName = fileName + ".manifest.json";
            var manifestPath = Path.Combine(partFolder, manifestName);
            await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest, TelegramBackupManifest.JsonOptions), cancellationToken);
            await SendWithRetriesAsync(manifestPath, manifestName, $"فهرست بخش‌های پشتیبان «{settings.JobName}» ({count} بخش)", settings, result, cancellationToken);

            // Parts are kept only when the whole backup and its manifest arrived, so the history
            // never offers an incomplete set for restore.
            result.TelegramParts = parts;
            result.TelegramMessageId = parts[0].MessageId;
            result.TelegramFileId = parts[0].FileId;
            result.Success = true;
            _logger.Info($"Telegram destination succeeded: {count} part(s) and the manifest sent.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            result.ErrorMessage = "Telegram upload was cancelled.";
        }
        catch (Exception ex)
        {
            result.ErrorMessage = $"Telegram upload failed ({ex.GetType().Name}: {ex.Message}).";
            _logger.Warning(result.ErrorMessage);
        }
        finally
        {
            try { Directory.Delete(partFolder, true); } catch { /* best effort */ }
        }
        result.CompletedAt = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Sends one document, retrying up to MaxRetryCount times; every retry is counted on the result.
    /// </summary>
    private async Task<TelegramSendResult> SendWithRetriesAsync(string path, string name, string caption, BackupSettings settings, BackupDestinationResult result, CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await _telegramService.SendDocumentAsync(settings.TelegramChatId, path, name, caption, cancellationToken);
            }
            // An HttpClient timeout is an OperationCanceledException too, but only the caller's
            // cancellation stops the retries.
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && attempt < settings.MaxRetryCount)
            {
                attempt++;
                result.RetryCount++;
                _logger.Warning($"Telegram upload of {name}, attempt {attempt} failed ({ex.GetType().Name}); retrying.");
                // The same backoff as S3 and FTP: 2, 4, 8, 16 then 30 seconds.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(attempt, 5))), cancellationToken);
            }
        }
    }

    private static async Task CopyPartAsync(Stream input, string partPath, long partSize, CancellationToken cancellationToken)
    {
        await using var output = new FileStream(partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous);
        var buffer = new byte[1024 * 1024];
        var left = partSize;
        int read;
        while (left > 0 && (read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            left -= read;
        }
    }
}
