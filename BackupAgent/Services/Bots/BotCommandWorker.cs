using BackupAgent.Core.Interfaces;
using Microsoft.Extensions.Hosting;

namespace BackupAgent.Services.Bots;

/// <summary>
/// Long-polls one bot's getUpdates while it has a token (AgentConfiguration leaves the token empty
/// when the licence does not allow the bots), hands every message to BotCommandHandler and sends
/// the reply. Settings and licence are read again before every poll, so a new token, chat id or
/// licence applies without a restart. Errors are logged and the loop goes on.
/// </summary>
public abstract class BotCommandWorker : BackgroundService
{
    private const int PollSeconds = 25;
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ErrorDelay = TimeSpan.FromSeconds(10);
    private readonly RuntimeSettingsProvider _settingsProvider;
    private readonly BotCommandHandler _handler;
    private readonly ILoggerService _logger;

    protected BotCommandWorker(RuntimeSettingsProvider settingsProvider, BotCommandHandler handler, ILoggerService logger)
    {
        _settingsProvider = settingsProvider;
        _handler = handler;
        _logger = logger;
    }

    protected abstract BotPlatform Platform { get; }

    /// <summary>The bot's client, or null while it has no token.</summary>
    protected abstract TelegramService? CreateClient(AgentConfiguration configuration);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        long offset = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var client = CreateClient(_settingsProvider.LoadConfiguration());
                if (client is null)
                {
                    await Task.Delay(IdleDelay, stoppingToken);
                    continue;
                }

                foreach (var update in await client.GetUpdatesAsync(offset, PollSeconds, stoppingToken))
                {
                    // Confirmed on the next poll even when handling fails, so one bad message
                    // cannot block the bot.
                    offset = update.UpdateId + 1;
                    if (update.ChatId is { } chatId && !string.IsNullOrWhiteSpace(update.Text))
                    {
                        var reply = _handler.Handle(Platform, chatId, update.Text, text => _ = NotifyAsync(chatId, text));
                        await client.SendMessageAsync(chatId, reply, stoppingToken);
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (FileNotFoundException)
            {
                // No settings saved yet, so no bot is configured.
                await Task.Delay(IdleDelay, stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.Warning($"{Platform} bot: {ex.GetType().Name}: {ex.Message}");
                await Task.Delay(ErrorDelay, stoppingToken);
            }
        }
    }

    /// <summary>Sends a later message (a finished backup) with a client of its own.</summary>
    private async Task NotifyAsync(string chatId, string text)
    {
        try
        {
            using var client = CreateClient(_settingsProvider.LoadConfiguration());
            if (client is not null)
            {
                await client.SendMessageAsync(chatId, text, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"{Platform} bot could not report a finished backup ({ex.GetType().Name}).");
        }
    }
}
