using System.Text.RegularExpressions;

namespace BackupAgent.Services.Sources;

/// <summary>
/// Exclude patterns, one per line, case-insensitive. "*" and "?" stay within one path segment and
/// "**" crosses segments. A pattern without "/" matches a file or folder name anywhere ("*.tmp",
/// "node_modules"); one with "/" matches the path from the source root ("logs/**/*.log").
/// </summary>
public sealed class ExcludeMatcher
{
    private readonly List<(Regex Pattern, bool WholePath)> _patterns;

    public ExcludeMatcher(List<string> patterns)
    {
        _patterns = (patterns ?? new List<string>())
            .Select(pattern => pattern.Trim().Replace('\\', '/').Trim('/'))
            .Where(pattern => pattern.Length > 0)
            .Select(pattern => (ToRegex(pattern), pattern.Contains('/')))
            .ToList();
    }

    /// <summary>True when the file or folder at this forward-slash relative path is excluded.</summary>
    public bool IsExcluded(string relativePath)
    {
        var name = relativePath[(relativePath.LastIndexOf('/') + 1)..];
        return _patterns.Any(item => item.Pattern.IsMatch(item.WholePath ? relativePath : name));
    }

    private static Regex ToRegex(string glob)
    {
        var pattern = Regex.Escape(glob)
            .Replace(@"\*\*/", "(.*/)?")
            .Replace(@"\*\*", ".*")
            .Replace(@"\*", "[^/]*")
            .Replace(@"\?", "[^/]");
        return new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
