using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;

namespace BackupAgent.Services;

public sealed class TelegramService : ITelegramService, IDisposable
{
    public TelegramService(string botToken, ProxySettings proxy) => throw new NotSupportedException("Telegram is written in issue #5.");

    public Task<TelegramSendResult> SendDocumentAsync(string chatId, string filePath, string fileName, string? caption, CancellationToken cancellationToken) => throw new NotSupportedException("Telegram is written in issue #5.");

    public Task<TelegramSendResult> SendMessageAsync(string chatId, string text, CancellationToken cancellationToken) => throw new NotSupportedException("Telegram is written in issue #5.");

    public Task DownloadFileAsync(string fileId, string destinationPath, CancellationToken cancellationToken) => throw new NotSupportedException("Telegram is written in issue #5.");

    public Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException("Telegram is written in issue #5.");

    public void Dispose()
    {
    }
}
