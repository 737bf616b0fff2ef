/*
 * Manages the shared key checked on API calls. LoadOrCreate reuses the stored key when it is long
 * enough, otherwise writes a new random one, and tightens the file's permissions in both cases.
 * Matches compares a presented value to the key in fixed time.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace BackupAgent;

/// <summary>
/// Shared secret expected on /api/* calls. Generated once and stored as "api-key" in the
/// agent's data directory.
/// </summary>
public static class ApiKey
{
    public const string HeaderName = "X-BackupAI-Key";

    public static string FilePath => Path.Combine(AgentPaths.DataDirectory, "api-key");

    public static string LoadOrCreate()
    {
        Directory.CreateDirectory(AgentPaths.DataDirectory);
        if (File.Exists(FilePath))
        {
            var existing = File.ReadAllText(FilePath).Trim();
            // A stored key shorter than 32 characters after trimming, including an empty file, is
            // replaced instead of reused.
            if (existing.Length >= 32)
            {
                Protect();
                return existing;
            }
        }

        // 32 random bytes become a 64-character hex string, which passes the length check on later
        // loads.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(FilePath, key);
        Protect();
        return key;
    }

    /// <summary>
    /// A missing header fails at once. FixedTimeEquals returns false when the byte lengths differ,
    /// so values of different length never match.
    /// </summary>
    public static bool Matches(string? presented, string key) =>
        presented is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(key));

    /// <summary>When running as LocalSystem, restricts the file to LocalSystem and Administrators.</summary>
    private static void Protect()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var identity = WindowsIdentity.GetCurrent();
        if (!identity.IsSystem)
        {
            return;
        }

        var security = new FileSecurity();
        // Turning off inheritance without preserving inherited rules leaves only the two allow
        // rules added below on the file.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        foreach (var sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sidType, null), FileSystemRights.FullControl, AccessControlType.Allow));
        }

        new FileInfo(FilePath).SetAccessControl(security);
    }
}
