namespace BackupAgent.Core.Licensing;

/// <summary>
/// Sent to clients by name, so the management window compares against these names.
/// </summary>
public enum LicenseState
{
    Missing,
    Valid,
    Invalid,
    Expired,
    WrongMachine,
    Trial,
    TrialExpired
}
