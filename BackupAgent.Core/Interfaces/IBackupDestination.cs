using BackupAgent.Core.Models;

namespace BackupAgent.Core.Interfaces;

public interface IBackupDestination
{
    string Name { get; }
    bool IsEnabled { get; }
    /// <summary>
    /// Settings are passed with each call rather than held by the destination.
    /// </summary>
    Task<BackupDestinationResult> ExecuteAsync(string filePath, BackupSettings settings, CancellationToken cancellationToken = default);
}
