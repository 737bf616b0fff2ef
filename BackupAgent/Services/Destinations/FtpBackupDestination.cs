/*
 * Uploads a local backup archive to an FTP server and downloads archives back for restore. A
 * session writes each upload to a ".partial" file, compares the remote size with the local size
 * when the server reports one, and then renames the file to its final name. On an error the
 * session drops the connection, reconnects and retries with a growing delay, up to the configured
 * retry count. The static helpers build clients from settings, validate those settings, normalize
 * remote paths, hash the destination identity into a fingerprint and strip the password from error
 * text. ExecuteArchiveAsync reports failures in its result instead of throwing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;
using FluentFTP;

namespace BackupAgent.Services.Destinations;

/// <summary>
/// Uploads archives to an FTP server. Uploads are verified by comparing the
/// remote file size, and the connection is re-established and the upload
/// retried on an error.
/// </summary>
public static class FtpBackupDestination
{
    public const string DestinationName = "FTP";

    public static async Task<BackupDestinationResult> ExecuteArchiveAsync(
        string filePath,
        string objectName,
        BackupSettings settings,
        ILoggerService logger,
        CancellationToken cancellationToken)
    {
        // StartedAt and CompletedAt use local time rather than UTC.
        var result = new BackupDestinationResult { DestinationName = DestinationName, StartedAt = DateTime.Now };
        try
        {
            // The session constructor validates the settings, so a bad configuration ends up in
            // the generic catch as a failed result. "await using" disconnects the session even
            // when the upload throws.
            await using var session = new FtpUploadSession(settings, logger);
            // The fingerprint is only set once validation has passed.
            result.FtpDestinationFingerprint = CreateDestinationFingerprint(settings);
            var (remotePath, retries) = await session.UploadAsync(
                filePath,
                objectName.Replace('\\', '_').Replace('/', '_'),
                cancellationToken);
            result.RetryCount = retries;
            result.FtpRemotePath = remotePath;
            // The size comes from the local file, which the session has already compared with the
            // remote size when the server reported one.
            result.ArtifactSizeBytes = new FileInfo(filePath).Length;
            result.Success = true;
        }
        catch (OperationCanceledException)
        {
            result.ErrorMessage = "FTP upload was cancelled.";
        }
        catch (Exception ex)
        {
            // SafeMessage redacts the password and cuts the text to 200 characters before it is
            // stored and logged.
            result.ErrorMessage = $"FTP upload failed ({ex.GetType().Name}: {SafeMessage(ex, settings)}).";
            logger.Warning(result.ErrorMessage);
        }
        result.CompletedAt = DateTime.Now;
        return result;
    }

    /// <summary>Downloads <paramref name="remotePath"/> to <paramref name="destinationPath"/> (restore path).</summary>
    public static async Task DownloadAsync(
        string remotePath,
        BackupSettings settings,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // Settings are not validated here. The client is created before the try, so the finally
        // disposes it even when Connect fails.
        var client = CreateClient(settings);
        try
        {
            await client.Connect(cancellationToken);
            // An existing file at destinationPath is overwritten, and success is judged only by
            // the returned status.
            var status = await client.DownloadFile(destinationPath, remotePath, FtpLocalExists.Overwrite, FtpVerify.None, token: cancellationToken);
            if (status != FtpStatus.Success)
            {
                throw new IOException($"FTP download returned {status}.");
            }
        }
        finally
        {
            await client.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns whether the established connection is encrypted. Any connect, create, upload or
    /// delete failure propagates as an exception.
    /// </summary>
    public static async Task<bool> TestConnectionAsync(BackupSettings settings, CancellationToken cancellationToken)
    {
        Validate(settings);
        var client = CreateClient(settings);
        try
        {
            await client.Connect(cancellationToken);
            var root = NormalizeRemote(settings.FtpRemoteRoot);
            if (!await client.DirectoryExists(root, cancellationToken))
            {
                // The true argument creates any missing parent folders as well.
                await client.CreateDirectory(root, true, cancellationToken);
            }
            // A GUID-based probe name avoids clashing with existing files. Writing and then
            // deleting it checks both permissions.
            var probe = CombineRemote(root, $".backupai-test-{Guid.NewGuid():N}");
            await client.UploadBytes(Encoding.UTF8.GetBytes("ok"), probe, FtpRemoteExists.Overwrite, false, token: cancellationToken);
            await client.DeleteFile(probe, cancellationToken);
            // IsEncrypted is read before Disconnect, while the connection still exists.
            var encrypted = client.IsEncrypted;
            await client.Disconnect(cancellationToken);
            return encrypted;
        }
        finally
        {
            await client.DisposeAsync();
        }
    }

    public static AsyncFtpClient CreateClient(BackupSettings settings)
    {
        // Any mode other than "Explicit" or "None", including null, maps to Auto. Timeouts are in
        // milliseconds: 20 s to connect, 60 s for control reads, 20 s and 120 s for the data
        // connection.
        var configuration = new FtpConfig
        {
            EncryptionMode = settings.FtpEncryptionMode switch
            {
                "Explicit" => FtpEncryptionMode.Explicit,
                "None" => FtpEncryptionMode.None,
                _ => FtpEncryptionMode.Auto
            },
            ValidateAnyCertificate = settings.FtpAcceptAnyCertificate,
            DataConnectionType = FtpDataConnectionType.PASV,
            ConnectTimeout = 20000,
            ReadTimeout = 60000,
            DataConnectionConnectTimeout = 20000,
            DataConnectionReadTimeout = 120000,
            // Retrying is handled by FtpUploadSession; one inner attempt avoids
            // compounding retries.
            RetryAttempts = 1
        };
        // A port of zero or less falls back to 21. Only the host is trimmed.
        return new AsyncFtpClient(
            settings.FtpHost.Trim(),
            settings.FtpUsername,
            settings.FtpPassword,
            settings.FtpPort > 0 ? settings.FtpPort : 21,
            configuration);
    }

    public static string CreateDestinationFingerprint(BackupSettings settings)
    {
        // Joins lower-cased host, effective port, trimmed username and normalized root with
        // newlines, so "Host " with root "a\b" and "host" with root "/a/b/" give the same hash.
        // The password is not part of the identity.
        var identity = string.Join(
            "\n",
            settings.FtpHost.Trim().ToLowerInvariant(),
            (settings.FtpPort > 0 ? settings.FtpPort : 21).ToString(),
            settings.FtpUsername.Trim(),
            NormalizeRemote(settings.FtpRemoteRoot));
        // The result is 64 uppercase hex characters of SHA-256.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }

    public static string NormalizeRemote(string path)
    {
        // Null counts as empty, backslashes become slashes and empty segments are dropped:
        // "\a//b\" becomes "/a/b", and an empty path becomes "/".
        var parts = (path ?? string.Empty).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(part => part is "." or ".."))
        {
            throw new InvalidOperationException("FTP folder must not contain '.' or '..'.");
        }
        return "/" + string.Join("/", parts);
    }

    public static string CombineRemote(params string[] parts)
    {
        // Blank parts are skipped before normalizing, so ("/root/", "", "x") gives "/root/x". Dot
        // segments in any part still throw.
        return NormalizeRemote(string.Join("/", parts.Where(part => !string.IsNullOrWhiteSpace(part))));
    }

    /// <summary>
    /// Source-relative names keep their folders, but the components cannot escape a
    /// remote root.
    /// </summary>
    public static string SafeRelativePath(string relative)
    {
        // Unlike NormalizeRemote, empty segments are an error here: "a//b" and "" throw, "/a\b/"
        // gives "a/b". The result has no leading slash, because the caller joins it under a
        // folder.
        var normalized = relative.Replace('\\', '/').Trim('/');
        if (normalized.Split('/').Any(part => part is "." or ".." || part.Length == 0))
        {
            throw new InvalidOperationException("Source-relative FTP path is unsafe.");
        }
        return normalized;
    }

    /// <summary>
    /// Throws on the first problem found. Port 0 is accepted and later becomes 21. The last line
    /// only checks the root for dot segments.
    /// </summary>
    public static void Validate(BackupSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.FtpHost))
        {
            throw new InvalidOperationException("FTP server address is not configured.");
        }
        if (string.IsNullOrWhiteSpace(settings.FtpUsername))
        {
            throw new InvalidOperationException("FTP username is not configured.");
        }
        if (settings.FtpPort is < 0 or > 65535)
        {
            throw new InvalidOperationException("FTP port is invalid.");
        }
        NormalizeRemote(settings.FtpRemoteRoot);
    }

    public static string SafeMessage(Exception ex, BackupSettings settings)
    {
        var message = ex.Message;
        if (!string.IsNullOrEmpty(settings.FtpPassword))
        {
            // Only exact, case-sensitive occurrences of the password are replaced.
            message = message.Replace(settings.FtpPassword, "[REDACTED]", StringComparison.Ordinal);
        }
        // Messages longer than 200 characters are truncated to their first 200.
        return message.Length <= 200 ? message : message[..200];
    }
}

/// <summary>
/// Reusable, reconnecting FTP session: uploads to a partial file, verifies its
/// remote size, and reconnects and retries the upload after an error.
/// </summary>
public sealed class FtpUploadSession : IAsyncDisposable
{
    private readonly BackupSettings _settings;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Fixed at construction, so every upload through one session lands in the same UTC-timestamped
    /// folder, root/yyyy/MM/dd/HHmmss.
    /// </summary>
    private readonly string _batchFolder;
    /// <summary>
    /// Null before the first connect and after each reset.
    /// </summary>
    private AsyncFtpClient? _client;

    public FtpUploadSession(BackupSettings settings, ILoggerService logger)
    {
        FtpBackupDestination.Validate(settings);
        _settings = settings;
        _logger = logger;
        _batchFolder = FtpBackupDestination.CombineRemote(settings.FtpRemoteRoot, DateTime.UtcNow.ToString("yyyy/MM/dd/HHmmss", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Any non-cancellation error resets the connection and returns false, so the caller treats the
    /// file as missing. Cancellation propagates.
    /// </summary>
    public async Task<bool> ExistsAsync(string remotePath, CancellationToken cancellationToken)
    {
        try
        {
            var client = await ConnectAsync(cancellationToken);
            return await client.FileExists(remotePath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning($"FTP backup verification failed ({ex.GetType().Name}); the file will be uploaded again.");
            await ResetAsync();
            return false;
        }
    }

    /// <summary>Uploads <paramref name="localPath"/> verified by size; returns the remote path and retry count.</summary>
    public async Task<(string RemotePath, int Retries)> UploadAsync(string localPath, string name, CancellationToken cancellationToken)
    {
        // A 32-hex GUID suffix keeps repeated uploads of the same name apart, e.g. "db.zip"
        // becomes ".../HHmmss/db.zip-<32 hex>". Names that contain folders keep them.
        var remotePath = FtpBackupDestination.CombineRemote(_batchFolder, FtpBackupDestination.SafeRelativePath(name) + "-" + Guid.NewGuid().ToString("N"));
        // The final name appears only after the size check and rename.
        var partialPath = remotePath + ".partial";
        var localSize = new FileInfo(localPath).Length;
        var retries = 0;
        // retries counts failed attempts. The loop ends only by return or by an exception.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var client = await ConnectAsync(cancellationToken);
                // The true argument creates the batch folders as needed. Library verification is
                // off because the size is checked below.
                var status = await client.UploadFile(localPath, partialPath, FtpRemoteExists.Overwrite, true, FtpVerify.None, token: cancellationToken);
                if (status != FtpStatus.Success)
                {
                    throw new IOException($"FTP upload returned {status}.");
                }
                var remoteSize = await client.GetFileSize(partialPath, -1, cancellationToken);
                // GetFileSize returns -1 when the server cannot report a size. The check is then
                // skipped and the upload accepted.
                if (remoteSize >= 0 && remoteSize != localSize)
                {
                    throw new IOException($"FTP upload size mismatch ({remoteSize} of {localSize} bytes).");
                }
                await client.MoveFile(partialPath, remotePath, FtpRemoteExists.Overwrite, cancellationToken);
                return (remotePath, retries);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown at once and never retried.
                throw;
            }
            catch (Exception ex) when (retries < _settings.MaxRetryCount)
            {
                // The catch filter lets the exception escape once retries reaches MaxRetryCount.
                // With 3 there are at most 4 attempts, and with 0 there is a single attempt.
                retries++;
                _logger.Warning($"FTP upload attempt {retries} failed ({ex.GetType().Name}); retrying.");
                // Discards the client so the next iteration reconnects from scratch.
                await ResetAsync();
                // The wait is 2^retries seconds capped at 30: 2, 4, 8, 16, then 30. The inner Min
                // keeps the shift small, and the wait ends early on cancellation.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(retries, 5))), cancellationToken);
            }
        }
    }

    private async Task<AsyncFtpClient> ConnectAsync(CancellationToken cancellationToken)
    {
        // A client is reused only while connected. Otherwise the stale one is disposed and a new
        // one connects.
        if (_client is { IsConnected: true })
        {
            return _client;
        }
        await ResetAsync();
        _client = FtpBackupDestination.CreateClient(_settings);
        await _client.Connect(cancellationToken);
        return _client;
    }

    private async Task ResetAsync()
    {
        if (_client is null)
        {
            return;
        }
        // Disposal errors are ignored, and the field is cleared so ConnectAsync builds a fresh
        // client.
        try { await _client.DisposeAsync(); } catch { /* ignore */ }
        _client = null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_client is { IsConnected: true })
        {
            // A clean disconnect is tried only on a live connection, and its errors are swallowed
            // before ResetAsync disposes the client.
            try { await _client.Disconnect(); } catch { /* ignore */ }
        }
        await ResetAsync();
    }
}
