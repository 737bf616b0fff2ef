namespace BackupAgent.Data;

using System.IO;

/// <summary>
/// Reverse lookup index: (kind, relative_path, fingerprint) → [locations...].
/// </summary>
public sealed class ArtifactLookup
{
    /// <summary>
    /// Kind and fingerprint compare exactly, while the relative path is stored upper-cased so
    /// lookups ignore its case.
    /// </summary>
    private readonly Dictionary<(string Kind, string Rel, string Fp), List<string>> _items = new();

    /// <summary>Add a lookup entry.</summary>
    public void Add(string kind, string relativePath, string fingerprint, string location)
    {
        // Every lookup must upper-case the same way, or stored entries become unreachable.
        var key = (kind, relativePath.ToUpperInvariant(), fingerprint);
        if (!_items.TryGetValue(key, out var list))
        {
            _items[key] = list = [];
        }
        // Duplicate locations are kept, and the list preserves insertion order.
        list.Add(location);
    }

    /// <summary>Find an existing local path that matches the relative path and fingerprint.</summary>
    public string? FindLocal(string relativePath, string fingerprint)
    {
        var key = (BackupDatabase.ArtifactKindLocal, relativePath.ToUpperInvariant(), fingerprint);
        if (!_items.TryGetValue(key, out var list))
        {
            return null;
        }
        // Only returns a path that still exists on disk, so stale entries are skipped rather than
        // removed.
        return list.FirstOrDefault(File.Exists);
    }

    /// <summary>Find an FTP location that matches the relative path and fingerprint.</summary>
    public string? FindFtp(string relativePath, string fingerprint)
    {
        var key = (BackupDatabase.ArtifactKindFtp, relativePath.ToUpperInvariant(), fingerprint);
        // Remote locations are not checked for existence; the first recorded one wins.
        return _items.TryGetValue(key, out var list) ? list.FirstOrDefault() : null;
    }

    /// <summary>Find an S3 location that matches the relative path and fingerprint.</summary>
    public string? FindS3(string relativePath, string fingerprint)
    {
        var key = (BackupDatabase.ArtifactKindS3, relativePath.ToUpperInvariant(), fingerprint);
        return _items.TryGetValue(key, out var list) ? list.FirstOrDefault() : null;
    }
}
