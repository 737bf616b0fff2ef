/*
 * Message id and file id from one Telegram send; either stays null when not set.
 */
namespace BackupAgent.Core.Models;

public sealed class TelegramSendResult
{
    public long? MessageId { get; init; }
    public string? FileId { get; init; }
}
