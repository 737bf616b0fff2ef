/*
 * Restores backups into a target folder from three kinds of input: a selection of files, a folder
 * of copied files, or one archive. RestoreFromFilesAsync joins numbered parts in a per-run work
 * directory, checks them against an optional manifest's SHA-256 values, and then passes the result
 * to RestoreArchiveAsync. RestoreArchiveAsync decrypts the payload if needed, then either extracts
 * a zip or copies the single file. RestoreFolderAsync keeps only the newest copy of each file and
 * then decrypts or copies it. All three report through the caller's RestoreProgress object by
 * setting Message and adding to FilesRestored.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BackupAgent.Services.Destinations;
using BackupAgent.Services.Security;

namespace BackupAgent.Services.Restore;

public static partial class RestoreEngine
{
    /// <summary>
    /// Matches names such as "data.zip.part001", with "data.zip" as base and "001" as n; three or
    /// more digits are accepted and case is ignored.
    /// </summary>
    [GeneratedRegex(@"^(?<base>.+)\.part(?<n>\d{3,})$", RegexOptions.IgnoreCase)]
    private static partial Regex PartPattern();

    public static async Task RestoreFromFilesAsync(
        IReadOnlyList<string> inputFiles,
        string targetDirectory,
        string? password,
        RestoreProgress progress,
        CancellationToken cancellationToken)
    {
        // Rejects an empty selection before any folder is created.
        if (inputFiles.Count == 0) throw new ArgumentException("No input file was selected.", nameof(inputFiles));
        Directory.CreateDirectory(targetDirectory);
        // The joined file and any decrypted copy go here; the finally block deletes it even on
        // failure or cancellation.
        var workDirectory = CreateWorkDirectory();

        try
        {
            // Only the first name ending in ".manifest.json" is treated as the manifest; any
            // others stay in the list of files.
            var manifestFile = inputFiles.FirstOrDefault(file => file.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase));
            var manifest = manifestFile is null ? null : ReadManifest(manifestFile);
            var files = inputFiles.Where(file => !string.Equals(file, manifestFile, StringComparison.OrdinalIgnoreCase)).ToList();
            var parts = files.Select(file => (file, match: PartPattern().Match(Path.GetFileName(file)))).ToList();
            string assembledPath;
            string assembledName;

            // All() is true for an empty list, so the Count check is needed. If only a manifest
            // was selected, files is empty and the final else throws.
            if (parts.All(item => item.match.Success) && parts.Count > 0)
            {
                // Parts are sorted by numeric value, so part010 follows part009 even when the
                // digit widths differ.
                var ordered = parts.OrderBy(item => int.Parse(item.match.Groups["n"].Value)).ToList();
                var numbers = ordered.Select(item => int.Parse(item.match.Groups["n"].Value)).ToList();
                // Part numbers 1, 2, 4 fail at the pair (2, 4), and a duplicate such as 1, 1 fails
                // too.
                if (numbers.First() != 1 || numbers.Zip(numbers.Skip(1)).Any(pair => pair.Second != pair.First + 1))
                    throw new InvalidDataException("Some parts are missing: part numbers must be consecutive starting at 1.");
                // Only the count is compared with the manifest; names are not.
                if (manifest is not null && manifest.Parts.Count != ordered.Count)
                    throw new InvalidDataException($"The manifest lists {manifest.Parts.Count} parts but {ordered.Count} were selected.");

                // The base name comes from the first part only; the other parts' base names are
                // not compared.
                assembledName = ordered[0].match.Groups["base"].Value;
                assembledPath = Path.Combine(workDirectory, assembledName);
                progress.Message = $"Joining {ordered.Count} part(s)...";
                // Manifest hashes are sorted by part Number, so index i lines up with part i+1 in
                // the ordered list.
                await JoinPartsAsync(
                    ordered.Select(item => item.file).ToList(),
                    assembledPath,
                    manifest?.Parts.OrderBy(part => part.Number).Select(part => part.Sha256).ToList(),
                    cancellationToken);
            }
            else if (files.Count == 1)
            {
                // A single file is read in place and not copied into the work directory.
                assembledPath = files[0];
                assembledName = Path.GetFileName(assembledPath);
            }
            else
            {
                throw new InvalidDataException("Select either all numbered parts of one backup, or a single backup file.");
            }

            // The whole-file hash is checked after joining, or on the single file; a blank value
            // skips the check.
            if (manifest is not null && !string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                progress.Message = "Verifying checksum...";
                await VerifyShaAsync(assembledPath, manifest.Sha256, "The joined backup", cancellationToken);
            }

            // Passing null as the kind makes the format depend on the name and header, and the
            // local timestamp suffix is removed from a copied file's name.
            await RestoreArchiveAsync(
                assembledPath, assembledName, null,
                targetDirectory, password, workDirectory, progress, cancellationToken,
                stripLocalTimestamp: true);
        }
        finally
        {
            TryDeleteDirectory(workDirectory);
        }
    }

    public static async Task RestoreFolderAsync(
        string sourceFolder,
        string targetDirectory,
        string? password,
        RestoreProgress progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(targetDirectory);
        // Keyed by full destination path, ignoring case; the value holds the newest source found
        // so far for that path.
        var selected = new Dictionary<string, (string File, string Timestamp, bool Encrypted)>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relativePath = Path.GetRelativePath(sourceFolder, file);
            // Encryption is detected from the file itself, and ".enc" is removed only from files
            // that are encrypted.
            var encrypted = BackupEncryption.IsEncryptedFile(file);
            var fileName = Path.GetFileName(relativePath);
            if (encrypted && fileName.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                fileName = fileName[..^".enc".Length];

            // Strip the "_<time>" suffix and keep only the newest copy of each file.
            var timestampMatch = LocalTimestampPattern().Match(fileName);
            // Both branches pad to the same 40-character width so that CompareOrdinal ranks a name
            // timestamp and a file-time fallback consistently. Both are local time, as the names are
            // written, and the zero-padded fixed format makes lexical order equal chronological order.
            var timestamp = timestampMatch.Success
                ? timestampMatch.Value.TrimStart('_').PadRight(40, '0')
                : File.GetLastWriteTime(file).ToString("yyyy-MM-dd_HH-mm-ss").PadRight(40, '0');
            // Removing the match turns "report_<stamp>.txt" into "report.txt", so every dated copy
            // maps to the same destination.
            if (timestampMatch.Success)
                fileName = fileName.Remove(timestampMatch.Index, timestampMatch.Length);
            // SafeCombine throws if the relative path would land outside targetDirectory.
            var destination = SafeCombine(targetDirectory, Path.Combine(Path.GetDirectoryName(relativePath) ?? string.Empty, fileName));

            // A strictly greater timestamp is required to replace an entry, so on a tie the first
            // file enumerated wins.
            if (!selected.TryGetValue(destination, out var existing) || string.CompareOrdinal(timestamp, existing.Timestamp) > 0)
                selected[destination] = (file, timestamp, encrypted);
        }

        // Writing starts only after the whole scan, so each destination is written once with its
        // newest copy.
        foreach (var (destination, item) in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The destination is a full path under the target folder, so it always has a parent
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The password is required only when an encrypted file is reached, so plain files
            // earlier in the loop may already have been restored.
            if (item.Encrypted)
                await BackupEncryption.DecryptFileAsync(item.File, destination, RequirePassword(password), cancellationToken);
            else
                File.Copy(item.File, destination, overwrite: false);
            Interlocked.Increment(ref progress.FilesRestored);
            progress.Message = $"Restored {progress.FilesRestored:N0} file(s)...";
        }
    }

    public static async Task RestoreArchiveAsync(
        string archivePath,
        string archiveName,
        string? archiveKind,
        string targetDirectory,
        string? password,
        string workDirectory,
        RestoreProgress progress,
        CancellationToken cancellationToken,
        bool stripLocalTimestamp = false)
    {
        var payloadPath = archivePath;
        var payloadName = archiveName;

        // The encryption check reads the file content; the name alone does not decide it.
        if (BackupEncryption.IsEncryptedFile(payloadPath))
        {
            progress.Message = "Decrypting...";
            if (payloadName.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                payloadName = payloadName[..^".enc".Length];
            // The GUID prefix keeps names unique in the work directory, and keeping payloadName
            // preserves the extension for the zip check below.
            var decrypted = Path.Combine(workDirectory, Guid.NewGuid().ToString("N") + "_" + payloadName);
            await BackupEncryption.DecryptFileAsync(payloadPath, decrypted, RequirePassword(password), cancellationToken);
            payloadPath = decrypted;
        }

        // An explicit kind decides the format. Without one, the file must both end in ".zip" and
        // start with "PK".
        var isZip = archiveKind is not null
            ? string.Equals(archiveKind, "Zip", StringComparison.OrdinalIgnoreCase)
            : payloadName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && HasZipSignature(payloadPath);

        Directory.CreateDirectory(targetDirectory);

        if (isZip)
        {
            progress.Message = "Extracting...";
            // With overwriteFiles false, an existing file in the target makes extraction throw.
            ZipFile.ExtractToDirectory(payloadPath, targetDirectory, overwriteFiles: false);
            using var opened = ZipFile.OpenRead(payloadPath);
            // The archive is opened again only to count entries. Entries with an empty Name are
            // folder entries and are not counted.
            Interlocked.Add(ref progress.FilesRestored, opened.Entries.Count(entry => entry.Name.Length > 0));
        }
        else
        {
            // The name still passes through SafeCombine, so separators in it cannot escape the
            // target.
            var destination = SafeCombine(targetDirectory, stripLocalTimestamp
                ? LocalTimestampPattern().Replace(payloadName, string.Empty) : payloadName);
            File.Copy(payloadPath, destination, overwrite: false);
            Interlocked.Increment(ref progress.FilesRestored);
        }

        progress.Message = $"Restore finished: {progress.FilesRestored:N0} file(s).";
    }

    private static TelegramBackupManifest ReadManifest(string path) =>
        System.Text.Json.JsonSerializer.Deserialize<TelegramBackupManifest>(File.ReadAllText(path), TelegramBackupManifest.JsonOptions)
        ?? throw new InvalidDataException("The manifest file is invalid.");

    /// <summary>
    /// An empty password is rejected in the same way as null.
    /// </summary>
    private static string RequirePassword(string? password) => !string.IsNullOrEmpty(password)
        ? password
        : throw new InvalidOperationException("This backup is encrypted; enter the encryption password.");

    private static bool HasZipSignature(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[4];
        // Only "PK" is checked, but a file shorter than four bytes returns false.
        return stream.Read(header) == 4 && header[0] == (byte)'P' && header[1] == (byte)'K';
    }

    /// <summary>
    /// Concatenates the parts in order into a temporary file. When expected hashes are given (from the manifest),
    /// every part is verified against its own SHA-256 before it is appended, so a damaged download is reported as such
    /// instead of failing later with a confusing integrity error.
    /// </summary>
    public static async Task JoinPartsAsync(
        IReadOnlyList<string> partFiles,
        string outputPath,
        IReadOnlyList<string>? expectedPartHashes,
        CancellationToken cancellationToken)
    {
        // CreateNew fails if the output already exists; the per-run work directory keeps it fresh.
        await using var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous);
        for (var i = 0; i < partFiles.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A hash list shorter than the parts, or a blank entry, skips the check for that part
            // only.
            if (expectedPartHashes is not null && i < expectedPartHashes.Count && !string.IsNullOrWhiteSpace(expectedPartHashes[i]))
                await VerifyShaAsync(partFiles[i], expectedPartHashes[i], $"Part {i + 1}", cancellationToken);

            await using var input = new FileStream(partFiles[i], FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            await input.CopyToAsync(output, 1024 * 1024, cancellationToken);
        }
    }

    public static async Task VerifyShaAsync(string path, string expected, string label, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // ToHexString returns uppercase, so the comparison ignores case to accept lowercase
        // manifest values.
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(label + " is damaged or incomplete (checksum mismatch).");
    }

    public static string SafeCombine(string root, string relativePath)
    {
        // Forward slashes are normalized and leading separators trimmed, so "/x" becomes "x"; a
        // path with a drive is still rooted and is rejected.
        var cleaned = relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(cleaned))
            throw new InvalidDataException("Restore path is not relative.");

        // Adding a trailing separator makes the prefix test fail for a sibling folder such as
        // "restore2" when the root is "restore".
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, cleaned));
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Restore path escapes the target folder.");
        return fullPath;
    }

    public static string CreateWorkDirectory()
    {
        // A new GUID gives each run its own folder under the system temp path.
        var directory = Path.Combine(Path.GetTempPath(), "BackupAI", "restore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static void TryDeleteDirectory(string directory)
    {
        // Cleanup errors are ignored so they cannot hide the restore's own result or exception.
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch { }
    }

    // Local timestamp suffix ("_2026-07-17_06-32-00", optionally followed by a de-dup counter).
    [GeneratedRegex(@"_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}(?:_\d+)?(?=(\.[^.\\/]*)?$)")]
    private static partial Regex LocalTimestampPattern();
}
