using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using BackupAgent.Core.Models;
using BackupAgent.Services;

namespace BackupAgent.UI;

/// <summary>
/// Reads and writes the same settings file the agent reads (AgentPaths.SettingsFile), and protects
/// secrets with the agent's own protector, so what the window saves the service can decrypt.
/// </summary>
public sealed class SettingsManager
{
    /// <summary>Persian text is written as it is, so the file stays readable by hand.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly WindowsDpapiSecretProtectionService _protector = new();

    /// <summary>A missing file gives the defaults; the window opens before anything is saved.</summary>
    public AppSettingsDocument Load()
    {
        if (!File.Exists(AgentPaths.SettingsFile))
        {
            return new AppSettingsDocument();
        }

        return JsonSerializer.Deserialize<AppSettingsDocument>(File.ReadAllText(AgentPaths.SettingsFile), Options)
            ?? new AppSettingsDocument();
    }

    public void Save(AppSettingsDocument settings)
    {
        Directory.CreateDirectory(AgentPaths.DataDirectory);
        File.WriteAllText(AgentPaths.SettingsFile, JsonSerializer.Serialize(settings, Options));
    }

    public string Protect(string plainText) => _protector.Protect(plainText);

    public string Unprotect(string protectedText) => _protector.Unprotect(protectedText);
}
