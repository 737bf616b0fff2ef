using Microsoft.Extensions.Hosting;

namespace BackupAgent.Scheduling;

public sealed class SchedulerWorker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.FromException(new NotSupportedException("The scheduler is written in issue #6."));
}
