namespace BackupAgent.Core.Models;

/// <summary>
/// The member names are stored as run status text and queried by name, so renaming one breaks
/// the history; the order is stored as a number in the agent state file.
/// </summary>
public enum BackupJobStatus
{
    Running,
    Success,
    PartialSuccess,
    Failed
}
