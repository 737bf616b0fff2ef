/*
 * Reads the JSON settings file and decrypts its protected fields through the DPAPI protector to
 * build an AgentConfiguration. BuildJobSettings then merges that configuration with one job into
 * the BackupSettings a run consumes. An optional license can supply the bot tokens or forbid bots;
 * with no license, bots are allowed. When the document has no job list, a single legacy job is
 * built from the older top-level backup fields. The path helpers give each non-legacy job its own
 * local folder, S3 prefix segment and FTP folder.
 */
using System.IO;
using System.Text.Json;
using BackupAgent.Core.Models;
using BackupAgent.Services;
using BackupAgent.Services.Sources;
using BackupAgent.Services.Destinations;

namespace BackupAgent;

public class RuntimeSettingsProvider
{
    private readonly string _settingsFile;
    private readonly WindowsDpapiSecretProtectionService _protector;
    /// <summary>
    /// Null means no license limits: BotsAllowed is true and bot tokens come only from the
    /// document.
    /// </summary>
    private readonly LicenseService? _license;

    public RuntimeSettingsProvider(LicenseService license)
        : this(AgentPaths.SettingsFile, license) { }

    /// <summary>
    /// Every encrypted field read by this instance passes through the one protector created here.
    /// </summary>
    public RuntimeSettingsProvider(string settingsFile, LicenseService? license = null)
    {
        _settingsFile = settingsFile;
        _license = license;
        _protector = new WindowsDpapiSecretProtectionService();
    }

    /// <summary>
    /// Reads the file again on every call, with no caching, so each Load method sees the current
    /// contents.
    /// </summary>
    public AppSettingsDocument LoadDocument()
    {
        if (!File.Exists(_settingsFile))
            throw new FileNotFoundException("Settings file was not found.", _settingsFile);

        var settingsJson = File.ReadAllText(_settingsFile);
        // Property names match regardless of case. A JSON null literal throws the
        // InvalidOperationException below, while malformed JSON throws the serializer's own
        // JsonException.
        return JsonSerializer.Deserialize<AppSettingsDocument>(settingsJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidOperationException("Settings file is empty or invalid.");
    }

    public AgentConfiguration LoadConfiguration()
    {
        var document = LoadDocument();
        // Missing or unrecognised proxy type text becomes ProxyType.None instead of failing the
        // load.
        var proxyType = Enum.TryParse<ProxyType>(document.Proxy.Type, true, out var parsedProxyType)
            ? parsedProxyType
            : ProxyType.None;
        string? proxyPassword = null;
        // The proxy password is decrypted only when it can be used: the proxy is enabled, the type
        // is real and ciphertext is stored.
        if (document.Proxy.Enabled && proxyType != ProxyType.None && !string.IsNullOrWhiteSpace(document.Proxy.PasswordEncrypted))
            proxyPassword = _protector.Unprotect(document.Proxy.PasswordEncrypted);

        // A token from the license wins over the document's. The fallback is a lambda, so the
        // document's ciphertext is decrypted only when the license gives none. When bots are not
        // allowed, both tokens are empty, which also makes TelegramConfigured and BaleConfigured
        // false. The encryption password is decrypted only when encryption is enabled; the S3 and
        // FTP secrets are always decrypted when present.
        return new AgentConfiguration
        {
            Document = document,
            Jobs = GetEffectiveJobs(document),
            TelegramBotToken = BotsAllowed
                ? FirstNonEmpty(_license?.TelegramBotToken, () => UnprotectOrEmpty(document.Telegram.BotTokenEncrypted))
                : string.Empty,
            BaleBotToken = BotsAllowed
                ? FirstNonEmpty(_license?.BaleBotToken, () => UnprotectOrEmpty(document.BaleNotifications.BotTokenEncrypted))
                : string.Empty,
            EncryptionPassword = document.Encryption.Enabled ? UnprotectOrEmpty(document.Encryption.PasswordEncrypted) : string.Empty,
            S3AccessKeyId = UnprotectOrEmpty(document.S3.AccessKeyIdEncrypted),
            S3SecretAccessKey = UnprotectOrEmpty(document.S3.SecretAccessKeyEncrypted),
            FtpPassword = UnprotectOrEmpty(document.Ftp.PasswordEncrypted),
            Proxy = new ProxySettings
            {
                Enabled = document.Proxy.Enabled,
                Type = proxyType,
                Host = document.Proxy.Host,
                Port = document.Proxy.Port,
                Username = string.IsNullOrWhiteSpace(document.Proxy.Username) ? null : document.Proxy.Username,
                Password = proxyPassword
            }
        };
    }

    /// <summary>
    /// No license means bots are allowed.
    /// </summary>
    private bool BotsAllowed => _license?.BotsAllowed ?? true;

    private static string FirstNonEmpty(string? value, Func<string> fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback() : value;

    /// <summary>
    /// A non-empty job list is returned as is, even if every job is disabled. Without one, a legacy
    /// job is made only when the old backup path is set; otherwise the list is empty.
    /// </summary>
    public static IReadOnlyList<BackupJobDefinition> GetEffectiveJobs(AppSettingsDocument document)
    {
        if (document.Jobs is { Count: > 0 })
            return document.Jobs;

        if (string.IsNullOrWhiteSpace(document.Backup.Path))
            return [];

        return [CreateLegacyJob(document)];
    }

    /// <summary>
    /// Maps the old top-level settings onto a job with the fixed legacy id, scheduled daily and
    /// defaulting to 02:00 when no time is stored.
    /// </summary>
    public static BackupJobDefinition CreateLegacyJob(AppSettingsDocument document)
        => new()
        {
            Id = BackupJobDefinition.LegacyJobId,
            Name = "پشتیبان اصلی",
            Enabled = true,
            SourceType = "Files",
            SourcePath = document.Backup.Path,
            SendToTelegram = document.Telegram.Enabled,
            SendToLocal = document.Backup.LocalBackupEnabled,
            SendToS3 = document.S3.Enabled,
            LocalPath = document.Backup.LocalPath ?? string.Empty,
            Schedule = new JobScheduleDefinition
            {
                Enabled = document.Schedule.Enabled,
                Mode = "Daily",
                Time = string.IsNullOrWhiteSpace(document.Schedule.Time) ? "02:00" : document.Schedule.Time
            }
        };

    public BackupSettings BuildJobSettings(AgentConfiguration configuration, BackupJobDefinition job)
    {
        var document = configuration.Document;
        // The legacy job writes directly under the configured S3 prefix; every other job gets its
        // own segment below it.
        var useLegacyPaths = string.Equals(job.Id, BackupJobDefinition.LegacyJobId, StringComparison.OrdinalIgnoreCase);
        // Spaces and slashes are stripped from both ends, so " /backups/ " becomes "backups".
        var legacyPrefix = document.S3.KeyPrefix?.Trim().Trim('/') ?? string.Empty;
        var sqlConnection = string.Empty;
        // The connection string is decrypted only for SqlServer jobs; other source types get an
        // empty string.
        if (string.Equals(job.SourceType, "SqlServer", StringComparison.OrdinalIgnoreCase))
            sqlConnection = UnprotectOrEmpty(job.SqlServer.ConnectionStringEncrypted);

        // A job that asks for Telegram while the license forbids bots gets delivery off and
        // TelegramBlockedByLicense set, so those two flags are never both true. S3 example: prefix
        // "backups" and job name "Sales/EU" give "backups/Sales_EU"; with an empty prefix the
        // empty part is dropped, giving "Sales_EU". The FTP root gets the job segment for every
        // job, including the legacy one. IsEnabled needs both the job and its schedule enabled,
        // and a blank staging path falls back to a per-job default.
        return new BackupSettings
        {
            JobId = job.Id,
            JobName = job.Name,
            SourceType = job.SourceType,
            BackupPath = job.SourcePath,
            ExcludePatterns = job.ExcludePatterns ?? new List<string>(),
            CompressionLevel = job.CompressionLevel,
            UseVolumeShadowCopy = job.UseVolumeShadowCopy,
            TelegramBackupEnabled = job.SendToTelegram && BotsAllowed,
            TelegramBlockedByLicense = job.SendToTelegram && !BotsAllowed,
            TelegramChatId = document.Telegram.ChatId,
            BotToken = configuration.TelegramBotToken,
            Proxy = configuration.Proxy,
            LocalBackupEnabled = job.SendToLocal,
            LocalBackupPath = EffectiveLocalPath(document, job),
            S3BackupEnabled = job.SendToS3,
            S3EndpointUrl = document.S3.EndpointUrl,
            S3BucketName = document.S3.BucketName,
            S3Region = document.S3.Region,
            S3KeyPrefix = useLegacyPaths
                ? legacyPrefix
                : string.Join("/", new[] { legacyPrefix, SafeKeySegment(job.Name, job.Id) }.Where(part => part.Length > 0)),
            S3AccessKeyId = configuration.S3AccessKeyId,
            S3SecretAccessKey = configuration.S3SecretAccessKey,
            FtpBackupEnabled = job.SendToFtp,
            FtpHost = document.Ftp.Host,
            FtpPort = document.Ftp.Port,
            FtpUsername = document.Ftp.Username,
            FtpPassword = configuration.FtpPassword,
            FtpEncryptionMode = document.Ftp.EncryptionMode,
            FtpAcceptAnyCertificate = document.Ftp.AcceptAnyCertificate,
            FtpRemoteRoot = FtpBackupDestination.CombineRemote(document.Ftp.RemotePath, SafeKeySegment(job.Name, job.Id)),
            BaleNotificationsEnabled = configuration.BaleConfigured,
            BaleBotToken = configuration.BaleBotToken,
            BaleChatId = document.BaleNotifications.ChatId,
            EncryptionEnabled = document.Encryption.Enabled,
            EncryptionPassword = configuration.EncryptionPassword,
            SqlConnectionString = sqlConnection,
            SqlDatabases = job.SqlServer.Databases ?? new List<string>(),
            SqlStagingPath = string.IsNullOrWhiteSpace(job.SqlServer.StagingPath)
                ? SqlServerBackupSource.DefaultStagingPath(job.Id) : job.SqlServer.StagingPath.Trim(),
            IsEnabled = job.Enabled && job.Schedule.Enabled,
            MaxPartSizeMB = document.Backup.MaxPartSizeMB,
            MaxRetryCount = document.Backup.MaxRetryCount,
            DeleteTemporaryFiles = document.Backup.DeleteTemporaryFiles
        };
    }

    /// <summary>
    /// Carries only the FTP connection fields and retry count, with the bare remote root and no job
    /// segment. Enabled follows the document's IsConfigured rather than any job.
    /// </summary>
    public static BackupSettings FtpConnectionSettings(AgentConfiguration configuration)
        => new()
        {
            FtpBackupEnabled = configuration.Document.Ftp.IsConfigured,
            FtpHost = configuration.Document.Ftp.Host,
            FtpPort = configuration.Document.Ftp.Port,
            FtpUsername = configuration.Document.Ftp.Username,
            FtpPassword = configuration.FtpPassword,
            FtpEncryptionMode = configuration.Document.Ftp.EncryptionMode,
            FtpAcceptAnyCertificate = configuration.Document.Ftp.AcceptAnyCertificate,
            FtpRemoteRoot = configuration.Document.Ftp.RemotePath,
            MaxRetryCount = configuration.Document.Backup.MaxRetryCount
        };

    /// <summary>
    /// Uses the root local path and the root S3 prefix, not per-job values. The S3 keys are
    /// decrypted only when requested; otherwise they stay empty strings.
    /// </summary>
    public BackupSettings LoadCleanupSettings(bool includeS3Credentials = false)
    {
        var document = LoadDocument();
        return new BackupSettings
        {
            LocalBackupEnabled = document.Backup.LocalBackupEnabled,
            LocalBackupPath = document.Backup.LocalPath,
            S3BackupEnabled = document.S3.Enabled,
            S3EndpointUrl = document.S3.EndpointUrl,
            S3BucketName = document.S3.BucketName,
            S3Region = document.S3.Region,
            S3KeyPrefix = document.S3.KeyPrefix,
            S3AccessKeyId = includeS3Credentials ? UnprotectOrEmpty(document.S3.AccessKeyIdEncrypted) : string.Empty,
            S3SecretAccessKey = includeS3Credentials ? UnprotectOrEmpty(document.S3.SecretAccessKeyEncrypted) : string.Empty
        };
    }

    /// <summary>
    /// Blank input returns an empty string without calling the protector.
    /// </summary>
    public string Unprotect(string value) => UnprotectOrEmpty(value);

    public static string EffectiveLocalPath(AppSettingsDocument document, BackupJobDefinition job)
    {
        // The default job keeps the root local path; other jobs without their own
        // path get a named subfolder of the root, so retention of one job never
        // touches another job's backups.
        if (!string.IsNullOrWhiteSpace(job.LocalPath))
            return job.LocalPath.Trim();
        // For example, root "D:\Backups" and a job named "Web" give "D:\Backups\Web". The legacy
        // job, or an empty root, gets the root itself, which may be empty.
        var root = document.Backup.LocalPath?.Trim() ?? string.Empty;
        return !string.Equals(job.Id, BackupJobDefinition.LegacyJobId, StringComparison.OrdinalIgnoreCase) && root.Length > 0
            ? Path.Combine(root, SafeFolderName(job.Name, job.Id))
            : root;
    }

    public static string SafeFolderName(string name, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters invalid in file names become '_', then surrounding whitespace and trailing
        // dots are removed. For example, "a/b." becomes "a_b".
        var cleaned = new string((name ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // When nothing usable is left, the caller's fallback (the job id at every call here) is
        // used.
        return string.IsNullOrWhiteSpace(cleaned) || cleaned is "." or ".." ? fallback : cleaned;
    }

    // Object-store keys use '/', not '\'; the rest follows the same contract.
    public static string SafeKeySegment(string name, string fallback)
    {
        // Only slashes, backslashes and control characters are replaced. Dots are kept, and only
        // whitespace is trimmed.
        var cleaned = new string((name ?? string.Empty).Select(c => c is '/' or '\\' || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        // A blank result, or one that is exactly "." or "..", falls back to the given value, so
        // the segment is never empty.
        return string.IsNullOrWhiteSpace(cleaned) || cleaned is "." or ".." ? fallback : cleaned;
    }

    /// <summary>
    /// Blank ciphertext yields an empty string, so unset secrets never reach the protector.
    /// </summary>
    private string UnprotectOrEmpty(string value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : _protector.Unprotect(value);
}
