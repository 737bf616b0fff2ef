/*
 * Record of one backup run: identity, trigger, timing, archive name, size, kind and SHA-256 hash,
 * status and error, and Telegram message data. It also keeps per-destination and per-file results,
 * warnings and the Bale notification outcome.
 */
using System;
using System.Collections.Generic;

namespace BackupAgent.Core.Models;

public class BackupJob
{
    /// <summary>
    /// A new Guid for each run object, separate from JobId, which names the job definition and
    /// defaults to the legacy default id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string JobId { get; set; } = BackupJobDefinition.LegacyJobId;
    public string JobName { get; set; } = string.Empty;
    public string Trigger { get; set; } = "Manual";
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string? SourceFingerprint { get; set; }
    public BackupJobStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public int RetryCount { get; set; }
    public long? TelegramMessageId { get; set; }
    public string? TelegramFileId { get; set; }
    public List<TelegramPartResult> TelegramParts { get; set; } = new();
    public List<BackupDestinationResult> DestinationResults { get; set; } = new();
    public List<BackupFileArtifactResult> FileArtifacts { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public bool? BaleNotificationSent { get; set; }
    public string? BaleNotificationError { get; set; }
    public bool Encrypted { get; set; }
    public string? ArchiveSha256 { get; set; }
    public string ArchiveKind { get; set; } = "File";
}
