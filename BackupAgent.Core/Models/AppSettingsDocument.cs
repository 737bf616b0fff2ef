/*
 * Describes the stored settings document: one section per destination, notifier, schedule,
 * encryption and alert setting, plus a list of job definitions. Each job has its own source,
 * destination flags, schedule, retention and SQL Server section. Every section and list property
 * starts as a new instance, so a freshly built document has no null sections. Credentials are held
 * in fields whose names end in Encrypted.
 */
using System.Collections.Generic;

namespace BackupAgent.Core.Models;

public class AppSettingsDocument
{
    public BackupStorageSettings Backup { get; set; } = new();
    public TelegramStorageSettings Telegram { get; set; } = new();
    public ProxyStorageSettings Proxy { get; set; } = new();
    public S3StorageSettings S3 { get; set; } = new();
    public FtpStorageSettings Ftp { get; set; } = new();
    public BaleNotificationStorageSettings BaleNotifications { get; set; } = new();
    public ScheduleStorageSettings Schedule { get; set; } = new();
    public List<BackupJobDefinition> Jobs { get; set; } = new();
    public EncryptionStorageSettings Encryption { get; set; } = new();
    public AlertStorageSettings Alerts { get; set; } = new();
}

public class BackupJobDefinition
{
    /// <summary>
    /// Job id of the single default job; BackupJob and BackupSettings also default their JobId to
    /// it.
    /// </summary>
    public const string LegacyJobId = "default";

    /// <summary>
    /// Each new definition gets a GUID as 32 hex digits without hyphens ("N" format); a value read
    /// from storage overwrites it through the setter.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Backup";
    public bool Enabled { get; set; } = true;
    public string SourceType { get; set; } = "Files";
    public string SourcePath { get; set; } = string.Empty;
    public List<string> ExcludePatterns { get; set; } = new();
    public string CompressionLevel { get; set; } = "Fastest";
    public bool UseVolumeShadowCopy { get; set; }
    /// <summary>
    /// Of the per-job destination flags, only Telegram is on by default.
    /// </summary>
    public bool SendToTelegram { get; set; } = true;
    public bool SendToLocal { get; set; }
    public string LocalPath { get; set; } = string.Empty;
    public bool SendToS3 { get; set; }
    public bool SendToFtp { get; set; }
    public JobScheduleDefinition Schedule { get; set; } = new();
    public RetentionPolicyDefinition Retention { get; set; } = new();
    public SqlServerSourceDefinition SqlServer { get; set; } = new();
}

public class JobScheduleDefinition
{
    public bool Enabled { get; set; } = true;
    public string Mode { get; set; } = "Daily";
    public string Time { get; set; } = "02:00";
    public int IntervalHours { get; set; } = 6;
    public string Cron { get; set; } = string.Empty;
}

public class SqlServerSourceDefinition
{
    /// <summary>
    /// The connection string is kept encrypted, like the other fields here that end in Encrypted.
    /// </summary>
    public string ConnectionStringEncrypted { get; set; } = string.Empty;
    public List<string> Databases { get; set; } = new();
    public string StagingPath { get; set; } = string.Empty;
}

public class EncryptionStorageSettings
{
    public bool Enabled { get; set; }
    public string PasswordEncrypted { get; set; } = string.Empty;
}

public class AlertStorageSettings
{
    public bool MissedBackupAlertEnabled { get; set; } = true;
    /// <summary>
    /// Defaults to 0 hours, even though the missed-backup alert itself is enabled by default.
    /// </summary>
    public int MissedBackupHours { get; set; }
    public bool NotifyBale { get; set; } = true;
    public bool NotifyTelegram { get; set; } = true;
}

public class BaleNotificationStorageSettings
{
    public bool Enabled { get; set; }
    public string BotTokenEncrypted { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
}

public class TelegramStorageSettings
{
    public bool Enabled { get; set; } = true;
    public string BotTokenEncrypted { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
}

public class ScheduleStorageSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Time is an "HH:mm" string here, while BackupSettings.ScheduleTime holds a TimeSpan with the
    /// same 02:00 default.
    /// </summary>
    public string Time { get; set; } = "02:00";
    public bool RunImmediatelyOnStartup { get; set; }
}

public class BackupStorageSettings
{
    /// <summary>
    /// Source of the single default job used when Jobs is empty.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    public bool LocalBackupEnabled { get; set; }
    public string LocalPath { get; set; } = string.Empty;
    /// <summary>
    /// Part size limit in megabytes, 45 by default; BackupSettings carries the same default.
    /// </summary>
    public int MaxPartSizeMB { get; set; } = 45;
    public int MaxRetryCount { get; set; } = 3;
    public bool DeleteTemporaryFiles { get; set; } = true;
}

public class ProxyStorageSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// A ProxyType name; anything unknown counts as None.
    /// </summary>
    public string Type { get; set; } = "None";
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordEncrypted { get; set; } = string.Empty;
}

public class S3StorageSettings
{
    public bool Enabled { get; set; }
    public string EndpointUrl { get; set; } = string.Empty;
    public string BucketName { get; set; } = string.Empty;
    public string Region { get; set; } = "us-east-1";
    public string KeyPrefix { get; set; } = string.Empty;
    public string AccessKeyIdEncrypted { get; set; } = string.Empty;
    public string SecretAccessKeyEncrypted { get; set; } = string.Empty;
}

/// <summary>
/// There is no switch: each job chooses FTP with SendToFtp.
/// </summary>
public class FtpStorageSettings
{
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 21, the standard FTP control port.
    /// </summary>
    public int Port { get; set; } = 21;
    public string Username { get; set; } = string.Empty;
    public string PasswordEncrypted { get; set; } = string.Empty;
    /// <summary>
    /// "Auto", "Explicit" or "None".
    /// </summary>
    public string EncryptionMode { get; set; } = "Auto";
    public bool AcceptAnyCertificate { get; set; }
    /// <summary>
    /// Remote folder, defaulting to the root "/".
    /// </summary>
    public string RemotePath { get; set; } = "/";

    /// <summary>
    /// Excluded from JSON, so it is never stored. It is true only when both Host and Username
    /// contain non-whitespace text; Port, password and RemotePath do not affect it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(Username);
}

/// <summary>
/// Per-job retention applied after each successful run: the newest run of each of the last
/// KeepDaily days, KeepWeekly weeks and KeepMonthly months is kept. The newest successful run is
/// always kept.
/// </summary>
public class RetentionPolicyDefinition
{
    public bool Enabled { get; set; }
    public int KeepDaily { get; set; } = 7;
    public int KeepWeekly { get; set; } = 4;
    public int KeepMonthly { get; set; } = 6;
}
