using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;

namespace BackupAgent.Services.Destinations;

public sealed class TelegramBackupDestination
{
    public TelegramBackupDestination(ITelegramService telegramService, ILoggerService logger)
    {
    }

    public Task<BackupDestinationResult> ExecuteAsync(string filePath, string fileName, BackupSettings settings, bool encrypted, CancellationToken cancellationToken) => throw new NotSupportedException("The Telegram destination is written in issue #5.");
}
