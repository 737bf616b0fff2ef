namespace BackupAgent.Core.Models;

/// <summary>
/// Proxy kinds. None comes first, so a missing or unknown stored type parses to no proxy.
/// </summary>
public enum ProxyType
{
    None,
    Http,
    Socks5
}

/// <summary>
/// Runtime proxy with its password already decrypted; the stored form is ProxyStorageSettings.
/// </summary>
public class ProxySettings
{
    public bool Enabled { get; set; }
    public ProxyType Type { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}
