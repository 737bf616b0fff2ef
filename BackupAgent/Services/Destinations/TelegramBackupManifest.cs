using System.Text.Json;

namespace BackupAgent.Services.Destinations;

/// <summary>
/// Sent after the parts of a Telegram backup as "&lt;name&gt;.manifest.json", so the downloaded
/// parts can be checked and joined: each part's number and SHA-256, and the whole file's SHA-256.
/// </summary>
public sealed class TelegramBackupManifest
{
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string Sha256 { get; set; } = string.Empty;
    public List<TelegramBackupManifestPart> Parts { get; set; } = new();
}

public sealed class TelegramBackupManifestPart
{
    public int Number { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
