using System.Security.Cryptography;
using System.Text;
using BackupAgent.Stubs;

namespace BackupAgent.Services;

/// <summary>
/// Protects stored secrets with DPAPI in machine scope, so the service (LocalSystem) and the
/// management window (an administrator) read each other's values. Off Windows the stand-in in
/// stubs/ does the same with a key kept in the data directory.
/// </summary>
public sealed class WindowsDpapiSecretProtectionService
{
    private static string KeyFile => Path.Combine(AgentPaths.DataDirectory, "machine.key");

    public string Protect(string value)
    {
        var data = Encoding.UTF8.GetBytes(value);
        return Convert.ToBase64String(OperatingSystem.IsWindows()
            ? ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine)
            : MachineKeyProtectedData.Protect(data, KeyFile));
    }

    public string Unprotect(string protectedValue)
    {
        var data = Convert.FromBase64String(protectedValue);
        return Encoding.UTF8.GetString(OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine)
            : MachineKeyProtectedData.Unprotect(data, KeyFile));
    }
}
