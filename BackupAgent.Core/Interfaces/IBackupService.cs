using BackupAgent.Core.Models;

namespace BackupAgent.Core.Interfaces;

public interface IBackupService
{
    /// <summary>
    /// Settings come with each call; the token defaults to CancellationToken.None.
    /// </summary>
    Task<BackupJob> ExecuteAsync(BackupSettings settings, CancellationToken cancellationToken = default);
}
