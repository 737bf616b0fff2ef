namespace BackupAgent.Core.Interfaces;

public interface ILoggerService
{
    void Info(string message);
    void Warning(string message);
    /// <summary>
    /// Only Error carries an exception; Info and Warning take a message alone.
    /// </summary>
    void Error(string message, Exception exception);
}
