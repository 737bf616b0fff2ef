using BackupAgent.Core.Interfaces;

namespace BackupAgent.Services.Bots;

/// <summary>The Telegram bot, through the configured proxy.</summary>
public sealed class TelegramStartCommandWorker : BotCommandWorker
{
    public TelegramStartCommandWorker(RuntimeSettingsProvider settingsProvider, BotCommandHandler handler, ILoggerService logger)
        : base(settingsProvider, handler, logger)
    {
    }

    protected override BotPlatform Platform => BotPlatform.Telegram;

    protected override TelegramService? CreateClient(AgentConfiguration configuration)
        => string.IsNullOrWhiteSpace(configuration.TelegramBotToken) ? null : new TelegramService(configuration.TelegramBotToken, configuration.Proxy);
}
