namespace BackupAgent.Services;

public sealed class AlertNotifier
{
    public AlertNotifier() => throw new NotSupportedException("Missed-backup alerts are written in issue #6.");
}
