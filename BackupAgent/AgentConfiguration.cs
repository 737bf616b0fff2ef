/*
 * Holds the loaded settings document together with the secret strings, proxy settings and job list
 * set when it is built. From these it works out whether each bot channel can send, and it looks up
 * a job by id, name or position.
 */
using BackupAgent.Core.Models;

namespace BackupAgent;

public sealed class AgentConfiguration
{
    public required AppSettingsDocument Document { get; init; }

    public string TelegramBotToken { get; init; } = string.Empty;
    public string BaleBotToken { get; init; } = string.Empty;
    public string EncryptionPassword { get; init; } = string.Empty;
    public ProxySettings Proxy { get; init; } = new();

    public string S3AccessKeyId { get; init; } = string.Empty;
    public string S3SecretAccessKey { get; init; } = string.Empty;
    public string FtpPassword { get; init; } = string.Empty;

    public bool TelegramConfigured => Document.Telegram.Enabled && !string.IsNullOrWhiteSpace(TelegramBotToken)
        && !string.IsNullOrWhiteSpace(Document.Telegram.ChatId);
    /// <summary>
    /// Bale counts as configured from its token and chat id alone; unlike Telegram, no enabled flag
    /// is checked.
    /// </summary>
    public bool BaleConfigured => !string.IsNullOrWhiteSpace(BaleBotToken) && !string.IsNullOrWhiteSpace(Document.BaleNotifications.ChatId);

    public required IReadOnlyList<BackupJobDefinition> Jobs { get; init; }

    public BackupJobDefinition? FindJob(string idOrName)
    {
        // Blank input returns null. Otherwise the trimmed text is matched case-insensitively
        // against ids first, then names, and last read as a 1-based position. For example, "2"
        // with three jobs returns Jobs[1], unless some job has "2" as its id or name.
        if (string.IsNullOrWhiteSpace(idOrName)) return null;
        var value = idOrName.Trim();
        return Jobs.FirstOrDefault(j => string.Equals(j.Id, value, StringComparison.OrdinalIgnoreCase))
            ?? Jobs.FirstOrDefault(j => string.Equals(j.Name, value, StringComparison.OrdinalIgnoreCase))
            ?? (int.TryParse(value, out var number) && number >= 1 && number <= Jobs.Count ? Jobs[number - 1] : null);
    }
}
