/*
 * Records the outcome of one destination in a backup run: start and end times, retry count,
 * success or error message, and size, hash and encryption flags. It also holds the identifiers
 * each kind of destination yields, such as Telegram message, file and parts, local path, S3 key
 * and FTP path, each alongside a destination fingerprint. SkippedUnchanged and the upload and skip
 * counters report work that was avoided.
 */
using System;
using System.Collections.Generic;

namespace BackupAgent.Core.Models;

public class BackupDestinationResult
{
    public string DestinationName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int RetryCount { get; set; }
    public long? TelegramMessageId { get; set; }
    public string? TelegramFileId { get; set; }
    public List<TelegramPartResult> TelegramParts { get; set; } = new();
    public string? LocalFilePath { get; set; }
    public string? S3ObjectKey { get; set; }
    public string? S3DestinationFingerprint { get; set; }
    public string? FtpRemotePath { get; set; }
    public string? FtpDestinationFingerprint { get; set; }
    public string? LocalDestinationFingerprint { get; set; }
    public bool SkippedUnchanged { get; set; }
    public int FilesUploaded { get; set; }
    public int FilesSkipped { get; set; }
    public bool Encrypted { get; set; }
    public long? ArtifactSizeBytes { get; set; }
    public string? ArchiveSha256 { get; set; }
    public string? ErrorMessage { get; set; }
}
