namespace BackupAgent.Core.Models;

/// <summary>
/// One uploaded part of a Telegram backup. Sha256 is the part's own hash, checked before the parts
/// are joined on restore.
/// </summary>
public class TelegramPartResult
{
    public int PartNumber { get; set; }
    public long? MessageId { get; set; }
    public string? FileId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
