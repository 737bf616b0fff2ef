/*
 * Builds and checks signed license strings made of three dot-separated segments: the prefix, the
 * base64url JSON payload and a base64url ECDSA signature. It also seals per-machine secrets inside
 * the payload with AES-GCM. Encode signs the ASCII text of the first two segments with SHA-256.
 * Decode strips whitespace, splits the segments and verifies that same text before it deserializes
 * anything. SealSecrets and OpenSecrets share a key that HKDF derives from fixed key material and
 * the normalized machine id. They bind the ciphertext to the license id, so a blob opens only with
 * the same machine id and license id.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BackupAgent.Core.Licensing;

public static class LicenseFormat
{
    public const string Prefix = "BKAI1";
    private static readonly byte[] SecretsKeyMaterial = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    /// <summary>
    /// Leaves null properties, such as an unset ExpiresAtUtc, out of the encoded payload JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public static string Encode(LicensePayload payload, ECDsa signingKey)
    {
        var body = "BKAI1." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions));
        // The signature covers exactly the ASCII text "BKAI1.<payload>", the bytes Decode rebuilds
        // from the first two segments; P1363 format gives a fixed-length r||s value rather than
        // DER.
        var signature = signingKey.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return body + "." + Base64Url(signature);
    }

    public static LicensePayload? Decode(string text, ECDsa publicKey)
    {
        // Whitespace anywhere is removed, so a license pasted with line breaks still parses; null
        // input becomes empty and then fails the segment check.
        var trimmed = new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        var parts = trimmed.Split('.');
        // For example, "BKAI1.abc" has two parts and "BKAI2.a.b" a wrong prefix, so both return
        // null before any base64 or crypto work.
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            return null;
        }

        try
        {
            // The signed text is rebuilt from the received segments rather than by re-serializing,
            // so the bytes verified are exactly the bytes that were signed.
            var body = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            var signature = FromBase64Url(parts[2]);
            // The payload is decoded only after the signature verifies; a bad signature gives
            // null, and so does a valid body whose JSON is the literal null.
            return !publicKey.VerifyData(body, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                ? null
                : JsonSerializer.Deserialize<LicensePayload>(FromBase64Url(parts[1]));
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException)
        {
            // Bad base64, invalid JSON and crypto errors all map to null; other exception types
            // still propagate.
            return null;
        }
    }

    public static string SealSecrets(LicenseSecrets secrets, string machineId, string licenseId)
    {
        // Serialized with default options, unlike the payload, so empty token strings are still
        // written.
        var plain = JsonSerializer.SerializeToUtf8Bytes(secrets);
        // A new random 12-byte nonce on each call, the size AES-GCM uses; it is stored in the
        // clear at the front of the result.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(SecretsKey(machineId), tag.Length);
        // The license id is associated data: it is authenticated but not encrypted, so a payload
        // with a different LicenseId fails to open.
        aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(licenseId));
        // Layout is nonce (12) + ciphertext (same length as the JSON) + tag (16); 40 bytes of JSON
        // give 68 bytes before base64.
        return Convert.ToBase64String(nonce.Concat(cipher).Concat(tag).ToArray());
    }

    public static LicenseSecrets? OpenSecrets(LicensePayload payload, string machineId)
    {
        // An empty or whitespace Secrets field yields an empty LicenseSecrets, so null is left to
        // mean a blob that could not be opened.
        if (string.IsNullOrWhiteSpace(payload.Secrets))
        {
            return new LicenseSecrets();
        }

        try
        {
            var sealed_ = Convert.FromBase64String(payload.Secrets);
            // 28 is the nonce plus the tag, which is the smallest blob possible (empty
            // ciphertext); anything shorter cannot be split.
            if (sealed_.Length < 28)
            {
                return null;
            }

            var nonce = sealed_.AsSpan(0, 12);
            var tag = sealed_.AsSpan(sealed_.Length - 16);
            // The ciphertext is whatever lies between nonce and tag: for 68 bytes, offset 12,
            // length 40.
            var cipher = sealed_.AsSpan(12, sealed_.Length - 28);
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(SecretsKey(machineId), 16);
            // A tag mismatch, from a different machine id, license id or altered bytes, throws a
            // CryptographicException, which the catch turns into null.
            aes.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(payload.LicenseId));
            return JsonSerializer.Deserialize<LicenseSecrets>(plain);
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Derives a 32-byte AES-256 key; the machine id passes through MachineIdentity.Normalize
    /// before use as the salt, so sealing and opening need only agree on its normalized form.
    /// </summary>
    private static byte[] SecretsKey(string machineId) => HKDF.DeriveKey(
        HashAlgorithmName.SHA256,
        SecretsKeyMaterial,
        32,
        Encoding.UTF8.GetBytes(MachineIdentity.Normalize(machineId)),
        Encoding.UTF8.GetBytes("BackupAI license secrets v1"));

    /// <summary>
    /// Base64url without '=' padding, used for both encoded segments of the license.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var value = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Base64Url dropped: a 22-character segment gets (4 - 22 % 4) %
        // 4 = 2 '=' characters, a 24-character one gets 0.
        return Convert.FromBase64String(value.PadRight(value.Length + (4 - value.Length % 4) % 4, '='));
    }
}
