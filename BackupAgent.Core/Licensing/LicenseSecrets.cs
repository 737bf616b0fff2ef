/*
 * Bot tokens that SealSecrets encrypts into a license and OpenSecrets returns, under the JSON
 * names "telegram" and "bale".
 */
using System.Text.Json.Serialization;

namespace BackupAgent.Core.Licensing;

public sealed class LicenseSecrets
{
    [JsonPropertyName("telegram")]
    public string TelegramBotToken { get; set; } = string.Empty;

    [JsonPropertyName("bale")]
    public string BaleBotToken { get; set; } = string.Empty;
}
