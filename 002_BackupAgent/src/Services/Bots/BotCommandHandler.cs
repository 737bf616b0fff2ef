namespace BackupAgent.Services.Bots;

public sealed class BotCommandHandler
{
    public BotCommandHandler() => throw new NotSupportedException("Bot commands are written in issue #6.");
}
