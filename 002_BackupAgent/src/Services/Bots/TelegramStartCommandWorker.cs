using Microsoft.Extensions.Hosting;

namespace BackupAgent.Services.Bots;

public sealed class TelegramStartCommandWorker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.FromException(new NotSupportedException("The Telegram bot is written in issue #6."));
}
