/*
 * Outcome of a license request: success flag, id, duplicate and dry-run flags, error and message
 * text with an optional field name, and an optional retry delay in seconds.
 */
namespace BackupAgent.Core.Licensing;

public sealed class LicenseRequestResult
{
    public bool Ok { get; init; }
    public string? Id { get; init; }
    public bool Duplicate { get; init; }
    public bool DryRun { get; init; }
    public string? Error { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? Field { get; init; }
    public int? RetryAfterSeconds { get; init; }
}
