namespace BackupAgent.Services.Bots;

/// <summary>
/// Identifies the bot delivery platform.
/// </summary>
public enum BotPlatform
{
    /// <summary>
    /// Explicit values keep stored numbers stable if members are reordered.
    /// </summary>
    Telegram = 0,
    Bale = 1,
}
