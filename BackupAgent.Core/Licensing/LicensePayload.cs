/*
 * Holds the fields that LicenseFormat signs and verifies, under the short JSON names in the
 * attributes; Secrets carries the base64 blob made by SealSecrets.
 */
using System;
using System.Text.Json.Serialization;

namespace BackupAgent.Core.Licensing;

public sealed class LicensePayload
{
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("id")]
    public string LicenseId { get; set; } = string.Empty;

    [JsonPropertyName("customer")]
    public string Customer { get; set; } = string.Empty;

    [JsonPropertyName("machineId")]
    public string MachineId { get; set; } = string.Empty;

    [JsonPropertyName("plan")]
    public string Plan { get; set; } = string.Empty;

    [JsonPropertyName("issuedAt")]
    public DateTime IssuedAtUtc { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTime? ExpiresAtUtc { get; set; }

    [JsonPropertyName("secrets")]
    public string Secrets { get; set; } = string.Empty;

    /// <summary>
    /// Kept out of the JSON, so it is never signed. It converts the expiry to local time and steps
    /// back one second, so an expiry exactly at local midnight gives the previous day as the last
    /// valid day.
    /// </summary>
    [JsonIgnore]
    public DateTime? LastValidDay => ExpiresAtUtc?.ToLocalTime().AddSeconds(-1).Date;
}
