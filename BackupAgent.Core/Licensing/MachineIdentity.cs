using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BackupAgent.Core.Licensing;

/// <summary>
/// The operating system's own machine id: MachineGuid in the registry on Windows, the
/// systemd/dbus machine-id file elsewhere. The host name is the last resort.
/// </summary>
public static class MachineIdentity
{
    public static string GetMachineId()
    {
        try
        {
            var id = OperatingSystem.IsWindows()
                ? ReadWindowsMachineGuid()
                : new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where(File.Exists).Select(File.ReadAllText).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(id))
            {
                return Normalize(id);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        return Normalize(Environment.MachineName);
    }

    /// <summary>
    /// Upper-case letters and digits only, so "{a1b2-...}" and "A1B2..." are the same machine.
    /// </summary>
    public static string Normalize(string machineId)
        => new string((machineId ?? string.Empty).Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    [SupportedOSPlatform("windows")]
    private static string? ReadWindowsMachineGuid()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }
}
