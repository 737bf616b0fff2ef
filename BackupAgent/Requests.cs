/*
 * Request bodies bound from JSON by the cleanup, restore, FTP test and SQL listing endpoints;
 * properties the body leaves out keep the defaults set here.
 */
namespace BackupAgent;

public sealed class CleanupRequest
{
    public int RetentionDays { get; set; }
}

/// <summary>Restore one backup run into a directory.</summary>
public sealed class RestoreRequest
{
    public string RunId { get; set; } = string.Empty;
    public string? TargetDirectory { get; set; }
    public string? Password { get; set; }
}

public sealed class FtpTestRequest
{
    public string? Host { get; set; }
    /// <summary>
    /// When the body omits the port it is 21, and the FTP probe compares it exactly with the saved
    /// port.
    /// </summary>
    public int Port { get; set; } = 21;
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? RemotePath { get; set; }
    public string? EncryptionMode { get; set; }
    public bool AcceptAnyCertificate { get; set; }
}

public sealed class SqlTestRequest
{
    public string ConnectionString { get; set; } = string.Empty;
}
