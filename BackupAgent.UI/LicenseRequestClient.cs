using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BackupAgent.Core.Licensing;

namespace BackupAgent.UI;

/// <summary>
/// Sends a licence request (or renewal) with this machine's id to the vendor's licence-request
/// service; the agent has no part in it. BACKUPAI_LICENSE_REQUEST_URL, read on every call, points it
/// at another service, as the agent's other addresses are pointed.
/// </summary>
public sealed class LicenseRequestClient
{
    private const string DefaultServiceUrl = "https://vendor.example";

    private readonly HttpClient _http;

    /// <param name="httpClient">Null makes the client's own.</param>
    public LicenseRequestClient(HttpClient? httpClient)
    {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// The service answers refusals (a missing field, too many requests) with the same result body,
    /// so the body is read whatever the status; only a reply without one throws.
    /// </summary>
    public async Task<LicenseRequestResult> SendAsync(string name, string phone, string company, string? plan, string message, string machineId)
    {
        var serviceUrl = Environment.GetEnvironmentVariable("BACKUPAI_LICENSE_REQUEST_URL");
        var url = (string.IsNullOrEmpty(serviceUrl) ? DefaultServiceUrl : serviceUrl).TrimEnd('/') + "/api/license-requests";
        using var response = await _http.PostAsJsonAsync(url, new { name, phone, company, plan, message, machineId });
        var text = await response.Content.ReadAsStringAsync();
        if (text.Length == 0)
        {
            response.EnsureSuccessStatusCode();
            throw new HttpRequestException("The licence-request service sent an empty reply.");
        }

        return JsonSerializer.Deserialize<LicenseRequestResult>(text, JsonSerializerOptions.Web)
            ?? throw new HttpRequestException("The licence-request service sent an empty reply.");
    }
}
