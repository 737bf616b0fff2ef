namespace BackupAgent.Services.Sources;

public sealed class SourceScan
{
    public List<SourceFile> Files { get; } = new();
    public List<string> Warnings { get; } = new();
    public int ExcludedCount { get; set; }
}

/// <summary>
/// Lists the files of a folder source. Entries are visited in ordinal name order, so the same tree
/// always gives the same list; unreadable folders become warnings instead of failing the scan.
/// Linked folders (reparse points) are not entered, so a link loop cannot recurse forever.
/// </summary>
public static class SourceWalker
{
    public static SourceScan Scan(string root, ExcludeMatcher matcher, CancellationToken cancellationToken)
    {
        var scan = new SourceScan();
        Walk(new DirectoryInfo(root), string.Empty, matcher, scan, cancellationToken);
        return scan;
    }

    private static void Walk(DirectoryInfo directory, string prefix, ExcludeMatcher matcher, SourceScan scan, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        FileSystemInfo[] entries;
        try
        {
            entries = directory.GetFileSystemInfos();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            scan.Warnings.Add($"Folder could not be read and was skipped ({ex.GetType().Name}): {(prefix.Length == 0 ? "." : prefix.TrimEnd('/'))}");
            return;
        }

        foreach (var entry in entries.OrderBy(item => item.Name, StringComparer.Ordinal))
        {
            var relativePath = prefix + entry.Name;
            if (matcher.IsExcluded(relativePath))
            {
                scan.ExcludedCount++;
            }
            else if (entry is FileInfo file)
            {
                scan.Files.Add(new SourceFile(file.FullName, relativePath, file.Length));
            }
            else if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                scan.Warnings.Add("Linked folder was not followed: " + relativePath);
            }
            else
            {
                Walk((DirectoryInfo)entry, relativePath + "/", matcher, scan, cancellationToken);
            }
        }
    }
}
