/*
 * Flattened settings for a single job run. They combine global destination, proxy, notification,
 * encryption and SQL values with one job's own fields. Where AppSettingsDocument keeps credential
 * fields ending in Encrypted, this type has the same values in fields without that suffix.
 */
using System;
using System.Collections.Generic;

namespace BackupAgent.Core.Models;

public class BackupSettings
{
    public string BackupPath { get; set; } = string.Empty;
    public bool TelegramBackupEnabled { get; set; } = true;
    public string TelegramChatId { get; set; } = string.Empty;
    public string BotToken { get; set; } = string.Empty;
    public bool TelegramBlockedByLicense { get; set; }
    public ProxySettings Proxy { get; set; } = new();
    /// <summary>
    /// Two hours as a TimeSpan, the same default as the "02:00" strings in ScheduleStorageSettings
    /// and JobScheduleDefinition.
    /// </summary>
    public TimeSpan ScheduleTime { get; set; } = new(2, 0, 0);
    public bool LocalBackupEnabled { get; set; }
    public bool RunImmediatelyOnStartup { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// These defaults match BackupStorageSettings: 45 MB parts, 3 retries and deletion of temporary
    /// files.
    /// </summary>
    public int MaxPartSizeMB { get; set; } = 45;
    public bool DeleteTemporaryFiles { get; set; } = true;
    public int MaxRetryCount { get; set; } = 3;
    public string LocalBackupPath { get; set; } = string.Empty;
    public bool S3BackupEnabled { get; set; }
    public string S3EndpointUrl { get; set; } = string.Empty;
    public string S3BucketName { get; set; } = string.Empty;
    /// <summary>
    /// The S3 defaults mirror S3StorageSettings, including the "us-east-1" region.
    /// </summary>
    public string S3Region { get; set; } = "us-east-1";
    public string S3KeyPrefix { get; set; } = string.Empty;
    public string S3AccessKeyId { get; set; } = string.Empty;
    public string S3SecretAccessKey { get; set; } = string.Empty;
    public bool FtpBackupEnabled { get; set; }
    public string FtpHost { get; set; } = string.Empty;
    /// <summary>
    /// Port 21 and mode "Auto" mirror FtpStorageSettings, but FtpRemoteRoot defaults to empty where
    /// RemotePath there defaults to "/".
    /// </summary>
    public int FtpPort { get; set; } = 21;
    public string FtpUsername { get; set; } = string.Empty;
    public string FtpPassword { get; set; } = string.Empty;
    public string FtpRemoteRoot { get; set; } = string.Empty;
    public string FtpEncryptionMode { get; set; } = "Auto";
    public bool FtpAcceptAnyCertificate { get; set; }
    public string BaleBotToken { get; set; } = string.Empty;
    public string BaleChatId { get; set; } = string.Empty;
    public bool BaleNotificationsEnabled { get; set; }
    /// <summary>
    /// Defaults to the legacy job id, as BackupJob does.
    /// </summary>
    public string JobId { get; set; } = BackupJobDefinition.LegacyJobId;
    public string JobName { get; set; } = string.Empty;
    public string SourceType { get; set; } = "Files";
    public List<string> ExcludePatterns { get; set; } = new();
    public string CompressionLevel { get; set; } = "Fastest";
    public bool UseVolumeShadowCopy { get; set; }
    public string EncryptionPassword { get; set; } = string.Empty;
    public bool EncryptionEnabled { get; set; }
    public string SqlConnectionString { get; set; } = string.Empty;
    public List<string> SqlDatabases { get; set; } = new();
    public string SqlStagingPath { get; set; } = string.Empty;
    public string SourceReadPath { get; set; } = string.Empty;
}
