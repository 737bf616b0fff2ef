namespace BackupAgent.Core.Licensing;

/// <summary>
/// Result of one licence check. Message and the permissions follow from State: a valid licence or
/// a running trial allows backups, and only a valid licence allows the bots.
/// </summary>
public sealed class LicenseStatus
{
    public LicenseState State { get; init; }
    public string MachineId { get; init; } = string.Empty;
    public LicensePayload? Payload { get; init; }
    public LicenseSecrets? Secrets { get; init; }
    public int? DaysLeft { get; init; }
    public DateTime? TrialEndsAtUtc { get; init; }

    public bool AllowsBackup => State is LicenseState.Valid or LicenseState.Trial;
    public bool BotsAllowed => State == LicenseState.Valid;

    public string Message => State switch
    {
        LicenseState.Valid => "لایسنس معتبر است.",
        LicenseState.Missing => "لایسنسی نصب نشده است.",
        LicenseState.Invalid => "متن لایسنس نامعتبر است یا امضای آن تأیید نشد.",
        LicenseState.Expired => "اعتبار لایسنس به پایان رسیده است؛ پشتیبان‌گیری متوقف است.",
        LicenseState.WrongMachine => "این لایسنس برای دستگاه دیگری صادر شده است.",
        LicenseState.Trial => $"دورهٔ آزمایشی رایگان فعال است ({DaysLeft} روز مانده)؛ ربات‌ها به لایسنس نیاز دارند.",
        _ => "دورهٔ آزمایشی به پایان رسیده است؛ برای ادامهٔ پشتیبان‌گیری لایسنس فعال کنید."
    };
}
