using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BackupAgent.UI;

/// <summary>
/// The window's way to the agent's local API. The address and the key file are read on every call,
/// so a window opened before the service (or after a new key) still reaches it once it runs.
/// Refusals that the window shows (activation, restore start, queueing) come back parsed from the
/// 400/404 body; any other failure throws, which the window reports as the service being unreachable.
/// </summary>
public sealed class AgentApiClient
{
    private readonly HttpClient _http = new();

    public Task<AgentStatusResponse?> GetStatusAsync() => SendAsync<AgentStatusResponse>(HttpMethod.Get, "/api/status");

    /// <summary>Without a job id every enabled job is queued; a job is found by id, name or number.</summary>
    public Task<QueueResponse?> QueueBackupAsync(string? jobId = null) => SendAsync<QueueResponse>(
        HttpMethod.Post, "/api/backup" + (jobId is null ? string.Empty : "?jobId=" + Uri.EscapeDataString(jobId)),
        null, HttpStatusCode.BadRequest, HttpStatusCode.NotFound);

    public Task<LicenseResponse?> GetLicenseAsync() => SendAsync<LicenseResponse>(HttpMethod.Get, "/api/license");

    /// <summary>A rejected licence answers 400 with the same view, so its state and message are read.</summary>
    public Task<LicenseResponse?> ActivateLicenseAsync(string licenseText) =>
        SendAsync<LicenseResponse>(HttpMethod.Post, "/api/license", new { text = licenseText }, HttpStatusCode.BadRequest);

    public async Task<IReadOnlyList<RunItem>> GetRunsAsync(int limit) =>
        await SendAsync<List<RunItem>>(HttpMethod.Get, $"/api/runs?limit={limit}") ?? [];

    /// <summary>The agent names the operation id jobId; on refusal the id is null and Message says why.</summary>
    public async Task<(string? OperationId, string? Message)> StartRestoreAsync(string runId, string targetDirectory, string? password)
    {
        var reply = await SendAsync<RestoreStartResponse>(HttpMethod.Post, "/api/restore",
            new { runId, targetDirectory, password }, HttpStatusCode.BadRequest, HttpStatusCode.NotFound);
        return (reply?.JobId, reply?.Message);
    }

    /// <summary>Null when the agent does not know the operation (404).</summary>
    public Task<RestoreStatusResponse?> GetRestoreStatusAsync(string operationId) => SendAsync<RestoreStatusResponse>(
        HttpMethod.Get, "/api/restore/" + Uri.EscapeDataString(operationId), null, HttpStatusCode.NotFound);

    public Task<SqlDatabasesResponse?> GetSqlDatabasesAsync(string connectionString) =>
        SendAsync<SqlDatabasesResponse>(HttpMethod.Post, "/api/sql/databases", new { connectionString });

    public Task<FtpTestResponse?> TestFtpAsync(object request) =>
        SendAsync<FtpTestResponse>(HttpMethod.Post, "/api/ftp/test", request);

    public Task<CleanupPreviewResponse?> PreviewCleanupAsync(int retentionDays) =>
        SendAsync<CleanupPreviewResponse>(HttpMethod.Get, $"/api/cleanup/preview?retentionDays={retentionDays}");

    public Task<CleanupResultResponse?> RunCleanupAsync(int retentionDays) =>
        SendAsync<CleanupResultResponse>(HttpMethod.Post, "/api/cleanup/run", new { retentionDays });

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body = null, params HttpStatusCode[] refusals)
    {
        using var request = new HttpRequestMessage(method, AgentPaths.ApiUrl + path);
        request.Headers.Add(ApiKey.HeaderName, File.ReadAllText(ApiKey.FilePath).Trim());
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType());
        }

        using var response = await _http.SendAsync(request);
        if (!refusals.Contains(response.StatusCode))
        {
            response.EnsureSuccessStatusCode();
        }

        var text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, JsonSerializerOptions.Web);
    }

    private sealed class RestoreStartResponse
    {
        public string? JobId { get; set; }
        public string? Message { get; set; }
    }
}

public sealed class AgentStatusResponse
{
    public string Status { get; set; } = string.Empty;
    public string? RunningJobName { get; set; }
    [JsonPropertyName("runningStartedAt")]
    public DateTime? RunningSince { get; set; }
    /// <summary>Counts the running job too.</summary>
    [JsonPropertyName("queuedJobs")]
    public int QueuedCount { get; set; }
    public DateTime? LastBackupCompletedAt { get; set; }
    public string? LastBackupJobName { get; set; }
    public string? LastBackupFileName { get; set; }
    public long LastBackupFileSize { get; set; }
    public int LastBackupRetryCount { get; set; }
    public string? LastBackupStatus { get; set; }
    public string? LastBackupError { get; set; }
    public DateTime? NextBackupAt { get; set; }
    public LicenseResponse? License { get; set; }
    public List<JobStatusItem> Jobs { get; set; } = [];
}

public sealed class JobStatusItem
{
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public bool Scheduled { get; set; }
    public bool Running { get; set; }
    public bool Queued { get; set; }
    public string? LastStatus { get; set; }
    public DateTime? RetryAt { get; set; }
    [JsonPropertyName("nextRun")]
    public DateTime? NextRunAt { get; set; }
}

public sealed class LicenseResponse
{
    public string? State { get; set; }
    public string? Message { get; set; }
    public string? MachineId { get; set; }
    public string? LicenseId { get; set; }
    public string? Customer { get; set; }
    public string? Plan { get; set; }
    public DateTime? LastValidDay { get; set; }
    public int? DaysLeft { get; set; }
    public bool AllowsBackup { get; set; }
    public bool BotsAllowed { get; set; }
    /// <summary>The licence carries a Telegram bot token.</summary>
    [JsonPropertyName("botsConfigured")]
    public bool Telegram { get; set; }
    [JsonPropertyName("baleConfigured")]
    public bool Bale { get; set; }
}

public sealed class QueueResponse
{
    public string? Message { get; set; }
}

public sealed class RunItem
{
    public string Id { get; set; } = string.Empty;
    public string? JobName { get; set; }
    public DateTime StartedAt { get; set; }
    public string? Status { get; set; }
    public string? FileName { get; set; }
    public bool Pruned { get; set; }
    /// <summary>The agent keeps a copy of the run somewhere (and it is not pruned).</summary>
    [JsonPropertyName("canRetryFailedDestinations")]
    public bool Restorable { get; set; }
}

public sealed class RestoreStatusResponse
{
    public string Status { get; set; } = string.Empty;
    public string? Message { get; set; }
    public int FilesRestored { get; set; }
    public string? Error { get; set; }
}

public sealed class SqlDatabasesResponse
{
    public bool Ok { get; set; }
    public List<string> Databases { get; set; } = [];
    [JsonPropertyName("message")]
    public string? Error { get; set; }
}

public sealed class FtpTestResponse
{
    public bool Ok { get; set; }
    public bool Encrypted { get; set; }
    [JsonPropertyName("message")]
    public string? Error { get; set; }
}

public class CleanupPreviewResponse
{
    public int RetentionDays { get; set; }
    public int LocalFileCount { get; set; }
    public long LocalBytes { get; set; }
    public int S3ObjectCount { get; set; }
    public long S3Bytes { get; set; }
    public int UnverifiedS3ObjectCount { get; set; }
    public int ProtectedLatestCount { get; set; }
}

public sealed class CleanupResultResponse : CleanupPreviewResponse
{
    public int LocalDeletedCount { get; set; }
    public long LocalBytesFreed { get; set; }
    public int LocalFailedCount { get; set; }
    public int S3DeletedCount { get; set; }
    public long S3BytesFreed { get; set; }
    public int S3FailedCount { get; set; }
    public bool HistoryUpdated { get; set; }
}
