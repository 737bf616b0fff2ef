/*
 * Uploads a local backup file to an S3-compatible bucket over HTTPS, and also downloads objects,
 * checks whether a key exists and fingerprints the destination settings. The three public execute
 * methods all funnel into ExecuteCoreAsync. It validates the settings, builds a timestamped,
 * uniquely suffixed object key and retries the upload with capped exponential backoff. It reports
 * the outcome in a BackupDestinationResult instead of throwing. Each call builds and disposes its
 * own S3 client from the settings, and only the logger is kept between calls.
 */
using System.Globalization;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;

namespace BackupAgent.Services.Destinations;

public sealed class S3BackupDestination : IBackupDestination
{
    private readonly ILoggerService _logger;
    public S3BackupDestination(ILoggerService logger)
    { _logger = logger ?? throw new ArgumentNullException(nameof(logger)); }
    public string Name => "S3-Compatible Cloud";
    public bool IsEnabled => true;
    public Task<BackupDestinationResult> ExecuteAsync(string filePath, BackupSettings settings, CancellationToken cancellationToken = default) =>
        ExecuteCoreAsync(filePath, settings, null, cancellationToken);
    /// <summary>
    /// The object name replaces the local file name, with slashes and backslashes turned into
    /// underscores so it stays a single key segment.
    /// </summary>
    public Task<BackupDestinationResult> ExecuteArchiveAsync(string filePath, string objectName, BackupSettings settings, CancellationToken cancellationToken = default) =>
        ExecuteCoreAsync(filePath, settings, null, cancellationToken, objectName);

    /// <summary>
    /// The source-relative path keeps its folder structure inside the key, after being checked for
    /// rooted or dot segments.
    /// </summary>
    public Task<BackupDestinationResult> ExecuteFileAsync(string filePath, string sourceRelativePath, BackupSettings settings, CancellationToken cancellationToken = default) =>
        ExecuteCoreAsync(filePath, settings, sourceRelativePath, cancellationToken);

    /// <summary>
    /// Validation errors, failed uploads and cancellation all end as a result with Success false.
    /// Cancellation is rethrown by the inner catch so that it reaches the outer handler instead of
    /// being retried.
    /// </summary>
    private async Task<BackupDestinationResult> ExecuteCoreAsync(string filePath, BackupSettings settings, string? sourceRelativePath, CancellationToken cancellationToken, string? objectNameOverride = null)
    {
        var result = new BackupDestinationResult { DestinationName = Name, StartedAt = DateTime.Now };
        var retries = 0;
        try
        {
            Validate(settings);
            result.S3DestinationFingerprint = CreateDestinationFingerprint(settings);
            // Validate has already required an absolute HTTPS URL, so this constructor cannot fail
            // on a malformed endpoint here.
            var endpoint = new Uri(settings.S3EndpointUrl, UriKind.Absolute);
            var credentials = new BasicAWSCredentials(settings.S3AccessKeyId, settings.S3SecretAccessKey);
            // ForcePathStyle puts the bucket in the URL path rather than the host name.
            // MaxErrorRetry adds SDK-level retries inside each attempt of the loop below.
            var s3Config = new AmazonS3Config
            {
                ServiceURL = endpoint.AbsoluteUri.TrimEnd('/'),
                ForcePathStyle = true,
                AuthenticationRegion = string.IsNullOrWhiteSpace(settings.S3Region) ? "us-east-1" : settings.S3Region.Trim(),
                MaxErrorRetry = 2
            };
            // Surrounding whitespace and slashes are removed, so " /backups/daily/ " becomes
            // "backups/daily". An empty result means keys start directly with the date segment.
            var keyPrefix = settings.S3KeyPrefix.Trim().Trim('/').Replace('\\', '/');
            // Formatted in UTC with the invariant culture, this gives four key segments: year,
            // month, day and hour-minute-second.
            var uploadSegment = DateTime.UtcNow.ToString("yyyy/MM/dd/HHmmss", CultureInfo.InvariantCulture);
            var objectName = string.IsNullOrWhiteSpace(objectNameOverride) ? Path.GetFileName(filePath) : objectNameOverride.Replace('\\', '_').Replace('/', '_');
            if (!string.IsNullOrWhiteSpace(sourceRelativePath))
            {
                var sourcePath = sourceRelativePath.Replace('\\', '/');
                // A rooted path or any "." or ".." segment is rejected, so "a/../b" throws. The
                // outer catch then turns that into a failed result.
                if (sourcePath.StartsWith('/') || sourcePath.Split('/').Any(part => part is "." or ".."))
                    throw new InvalidOperationException("Source-relative S3 object key is unsafe.");
                objectName = sourcePath;
            }
            // The GUID in N format adds 32 hex digits without hyphens, so uploads of the same file
            // within one second still get distinct keys. An example key is
            // "backups/yyyy/MM/dd/HHmmss/db.bak-" followed by that suffix.
            objectName = $"{objectName}-{Guid.NewGuid():N}";
            var key = string.IsNullOrEmpty(keyPrefix) ? uploadSegment + "/" + objectName : $"{keyPrefix}/{uploadSegment}/{objectName}";
            using var client = new AmazonS3Client(credentials, s3Config);
            using var transfer = new TransferUtility(client, new TransferUtilityConfig { ConcurrentServiceRequests = 2 });
            // The loop makes up to MaxRetryCount + 1 attempts. With a count of 0, the first
            // exception fails the filter and goes straight to the outer catch.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var request = new TransferUtilityUploadRequest { BucketName = settings.S3BucketName.Trim(), Key = key, FilePath = filePath, ContentType = "application/octet-stream" };
                    await transfer.UploadAsync(request, cancellationToken);
                    result.S3ObjectKey = key;
                    // The size is read from the local file after the upload has finished.
                    result.ArtifactSizeBytes = new FileInfo(filePath).Length;
                    result.Success = true;
                    result.RetryCount = retries;
                    result.CompletedAt = DateTime.Now;
                    return result;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) when (retries < settings.MaxRetryCount)
                {
                    retries++;
                    _logger.Warning($"S3 upload attempt {retries} failed ({exception.GetType().Name}); retrying.");
                    // The delay is 2 to the power of the retry number in seconds, capped at 30.
                    // Retries 1 to 4 wait 2, 4, 8 and 16 seconds, and retry 5 and later wait 30
                    // seconds, since the shift stops at 5.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(retries, 5))), cancellationToken);
                }
            }
        }
        catch (OperationCanceledException) { result.ErrorMessage = "S3 upload was cancelled."; }
        catch (Exception exception) { result.ErrorMessage = "S3 upload failed (" + exception.GetType().Name + ")."; _logger.Warning(result.ErrorMessage); }
        // Reached only through the outer catches, because the success path returns from inside the
        // loop.
        result.Success = false;
        result.RetryCount = retries;
        result.CompletedAt = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Unlike ExecuteCoreAsync, this runs no Validate. The caller owns the returned client and must
    /// dispose it.
    /// </summary>
    public static AmazonS3Client CreateClient(BackupSettings settings)
    {
        var endpoint = new Uri(settings.S3EndpointUrl, UriKind.Absolute);
        var credentials = new BasicAWSCredentials(settings.S3AccessKeyId, settings.S3SecretAccessKey);
        var config = new AmazonS3Config
        {
            ServiceURL = endpoint.AbsoluteUri.TrimEnd('/'),
            ForcePathStyle = true,
            AuthenticationRegion = string.IsNullOrWhiteSpace(settings.S3Region) ? "us-east-1" : settings.S3Region.Trim(),
            MaxErrorRetry = 3
        };
        return new AmazonS3Client(credentials, config);
    }

    public static async Task DownloadAsync(string key, BackupSettings settings, string destinationPath, CancellationToken cancellationToken)
    {
        using var client = CreateClient(settings);
        using var response = await client.GetObjectAsync(new GetObjectRequest { BucketName = settings.S3BucketName.Trim(), Key = key }, cancellationToken);
        await using var body = response.ResponseStream;
        // FileMode.CreateNew throws if the destination file already exists, so an existing file is
        // never overwritten. Both streams use 1 MiB buffers.
        await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous);
        await body.CopyToAsync(output, 1024 * 1024, cancellationToken);
    }

    public static string CreateDestinationFingerprint(BackupSettings settings)
    {
        var endpoint = new Uri(settings.S3EndpointUrl, UriKind.Absolute);
        // Scheme, host and port are lowercased while the path keeps its case without a trailing
        // slash. Any query string is left out of the fingerprint.
        var address = endpoint.GetLeftPart(UriPartial.Authority).ToLowerInvariant() + endpoint.AbsolutePath.TrimEnd('/');
        var prefix = settings.S3KeyPrefix.Trim().Trim('/').Replace('\\', '/');
        // The fields are joined with newlines so adjacent values cannot run together. A blank
        // region hashes the same as an explicit "us-east-1", matching the region the clients use.
        var material = string.Join(
            "\n",
            address,
            settings.S3BucketName.Trim(),
            string.IsNullOrWhiteSpace(settings.S3Region) ? "us-east-1" : settings.S3Region.Trim(),
            prefix);
        // Returns the uppercase hex form of the SHA-256 hash, which is 64 characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Returns false both when the key is missing and on any other failure, including invalid
    /// settings. The caller therefore treats an unverifiable object as absent, and only
    /// cancellation propagates.
    /// </summary>
    public async Task<bool> ArtifactExistsAsync(string key, BackupSettings settings, CancellationToken cancellationToken = default)
    {
        try
        {
            Validate(settings);
            var endpoint = new Uri(settings.S3EndpointUrl, UriKind.Absolute);
            var config = new AmazonS3Config
            {
                ServiceURL = endpoint.AbsoluteUri.TrimEnd('/'),
                ForcePathStyle = true,
                AuthenticationRegion = string.IsNullOrWhiteSpace(settings.S3Region) ? "us-east-1" : settings.S3Region.Trim(),
                MaxErrorRetry = 1
            };
            using var client = new AmazonS3Client(new BasicAWSCredentials(settings.S3AccessKeyId, settings.S3SecretAccessKey), config);
            await client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = settings.S3BucketName.Trim(), Key = key }, cancellationToken);
            return true;
        }
        catch (AmazonS3Exception exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound || string.Equals(exception.ErrorCode, "NoSuchKey", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            _logger.Warning("S3 backup verification failed (" + exception.GetType().Name + "); the object will be uploaded again.");
            return false;
        }
    }

    /// <summary>
    /// The checks run in this order and the first failing one throws. A plain http endpoint is
    /// rejected even when it is otherwise valid.
    /// </summary>
    private static void Validate(BackupSettings settings)
    {
        if (!settings.S3BackupEnabled) throw new InvalidOperationException("S3 destination is disabled.");
        if (!Uri.TryCreate(settings.S3EndpointUrl, UriKind.Absolute, out var endpoint) || endpoint.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("S3 endpoint must be an absolute HTTPS URL.");
        if (string.IsNullOrWhiteSpace(settings.S3BucketName)) throw new InvalidOperationException("S3 bucket name is not configured.");
        if (string.IsNullOrWhiteSpace(settings.S3AccessKeyId) || string.IsNullOrWhiteSpace(settings.S3SecretAccessKey)) throw new InvalidOperationException("S3 credentials are not configured.");
        if (settings.MaxRetryCount < 0) throw new InvalidOperationException("S3 retry count cannot be negative.");
    }
}
