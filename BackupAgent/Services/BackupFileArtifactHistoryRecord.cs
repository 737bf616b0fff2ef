/*
 * Holds one source file's history: its relative path, fingerprint and size, plus the local path,
 * S3 key and destination fingerprints recorded for it.
 */
namespace BackupAgent.Services;

public sealed class BackupFileArtifactHistoryRecord
{
    public string SourceRelativePath { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? LocalDestinationFingerprint { get; set; }
    public string? LocalFilePath { get; set; }
    public string? S3DestinationFingerprint { get; set; }
    public string? S3ObjectKey { get; set; }
    public DateTime? LastReferencedAt { get; set; }
}
