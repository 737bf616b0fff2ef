using BackupAgent.Core.Interfaces;

namespace BackupAgent.Services;

/// <summary>
/// The agent's log: one file a day under "logs" in the data directory. It depends on nothing but
/// AgentPaths, because the licence and settings services log through it.
/// </summary>
public sealed class FileLogger : ILoggerService
{
    private readonly object _lock = new();
    private readonly string _directory = Path.Combine(AgentPaths.DataDirectory, "logs");

    public void Info(string message) => Write("INFO", message);

    public void Warning(string message) => Write("WARN", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        var now = DateTime.Now;
        lock (_lock)
        {
            // A log that cannot be written must never stop a backup.
            try
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(Path.Combine(_directory, $"agent-{now:yyyy-MM-dd}.log"),
                    $"{now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
