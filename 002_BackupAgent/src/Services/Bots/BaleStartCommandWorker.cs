using Microsoft.Extensions.Hosting;

namespace BackupAgent.Services.Bots;

public sealed class BaleStartCommandWorker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.FromException(new NotSupportedException("The Bale bot is written in issue #6."));
}
