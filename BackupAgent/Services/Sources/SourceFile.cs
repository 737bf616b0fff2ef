namespace BackupAgent.Services.Sources;

/// <summary>
/// One file of a folder source. RelativePath is relative to the source root, with forward slashes.
/// </summary>
public sealed record SourceFile(string FullPath, string RelativePath, long Length);
