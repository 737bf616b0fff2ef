namespace BackupAgent;

/// <summary>
/// Best-effort progress log written before the host and its logger exist ("startup.log" in the
/// data directory). It never throws.
/// </summary>
public static class StartupLog
{
    private static readonly object Lock = new();

    public static void Write(string message)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(AgentPaths.DataDirectory);
                File.AppendAllText(Path.Combine(AgentPaths.DataDirectory, "startup.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
