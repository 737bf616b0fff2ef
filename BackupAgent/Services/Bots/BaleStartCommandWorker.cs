using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;

namespace BackupAgent.Services.Bots;

/// <summary>The Bale bot, reached directly like the Bale reports.</summary>
public sealed class BaleStartCommandWorker : BotCommandWorker
{
    public BaleStartCommandWorker(RuntimeSettingsProvider settingsProvider, BotCommandHandler handler, ILoggerService logger)
        : base(settingsProvider, handler, logger)
    {
    }

    protected override BotPlatform Platform => BotPlatform.Bale;

    /// <summary>
    /// Returns null when the Bale token is blank. Reuses TelegramService with Bale's API base URL
    /// and a fresh ProxySettings instead of the configured proxy.
    /// </summary>
    protected override TelegramService? CreateClient(AgentConfiguration configuration)
        => string.IsNullOrWhiteSpace(configuration.BaleBotToken) ? null : new TelegramService(configuration.BaleBotToken, new ProxySettings(), BaleNotificationService.ApiBaseUrl);
}
