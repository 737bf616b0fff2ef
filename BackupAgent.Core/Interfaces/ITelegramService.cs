using BackupAgent.Core.Models;

namespace BackupAgent.Core.Interfaces;

/// <summary>
/// What the Telegram destination sends through the Bot API.
/// </summary>
public interface ITelegramService
{
    Task<TelegramSendResult> SendDocumentAsync(string chatId, string filePath, string fileName, string? caption, CancellationToken cancellationToken);
}
