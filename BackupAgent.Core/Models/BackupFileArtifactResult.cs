/*
 * Describes one backed-up source file: its relative path, fingerprint and size, and where it was
 * written locally, in S3 and over FTP, each with a destination fingerprint. It also flags whether
 * an existing copy was reused and whether the file was encrypted.
 */
namespace BackupAgent.Core.Models;

public sealed class BackupFileArtifactResult
{
    public string SourceRelativePath { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? LocalDestinationFingerprint { get; set; }
    public string? LocalFilePath { get; set; }
    public string? S3DestinationFingerprint { get; set; }
    public string? S3ObjectKey { get; set; }
    public string? FtpDestinationFingerprint { get; set; }
    public string? FtpRemotePath { get; set; }
    public bool ReusedExisting { get; set; }
    public bool Encrypted { get; set; }
}
