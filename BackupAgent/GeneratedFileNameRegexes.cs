/*
 * Source-generated patterns for backup file names. Stamp finds the timestamp suffix just before an
 * optional extension, and SplitPart splits names such as "x.zip.part001" into base "x.zip" and n
 * "001".
 */
using System.Text.RegularExpressions;

namespace BackupAgent;

/// <summary>
/// Source-generated equivalents of BackupCoordinator's filename classification.
/// </summary>
public static partial class GeneratedFileNameRegexes
{
    [GeneratedRegex(@"_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}(?:_\d+)?(?=(\.[^.\\/]*)?$)")]
    public static partial Regex Stamp();

    [GeneratedRegex(@"^(?<base>.+)\.part(?<n>\d{3,})$", RegexOptions.IgnoreCase)]
    public static partial Regex SplitPart();
}
