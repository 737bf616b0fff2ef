using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Models;

namespace BackupAgent.Services;

/// <summary>
/// Client of the Telegram Bot API over one HttpClient that goes through the configured proxy.
/// Bale serves the same Bot API under another address, so its client is this class too, built
/// with that address.
/// </summary>
public sealed class TelegramService : ITelegramService, IDisposable
{
    private readonly HttpClient _client;
    private readonly string _botToken;
    private readonly string _apiBaseUrl;

    /// <summary>
    /// The public Bot API unless BACKUPAI_TELEGRAM_API_URL names another one, such as a
    /// self-hosted Bot API server or, on a test machine, a stand-in on 127.0.0.1.
    /// </summary>
    public static string ApiBaseUrl => ApiUrlFrom("BACKUPAI_TELEGRAM_API_URL", "https://api.telegram.org");

    public TelegramService(string botToken, ProxySettings proxy) : this(botToken, proxy, ApiBaseUrl) { }

    public TelegramService(string botToken, ProxySettings proxy, string apiBaseUrl)
    {
        _botToken = botToken;
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        var handler = new SocketsHttpHandler { UseProxy = false };
        // A proxy counts only when it is switched on with a kind and an address; otherwise no
        // proxy is used at all, not even the system's.
        if (proxy is { Enabled: true } && proxy.Type != ProxyType.None && !string.IsNullOrWhiteSpace(proxy.Host))
        {
            var scheme = proxy.Type == ProxyType.Socks5 ? "socks5" : "http";
            handler.UseProxy = true;
            handler.Proxy = new WebProxy(new Uri($"{scheme}://{proxy.Host.Trim()}:{proxy.Port}"))
            {
                Credentials = string.IsNullOrWhiteSpace(proxy.Username) ? null : new NetworkCredential(proxy.Username, proxy.Password)
            };
        }
        // Parts are up to 45 MB, so an upload over a slow proxy may take minutes.
        _client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
    }

    public static string ApiUrlFrom(string variable, string fallback)
    {
        var configured = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim();
    }

    public async Task<TelegramSendResult> SendDocumentAsync(string chatId, string filePath, string fileName, string? caption, CancellationToken cancellationToken)
    {
        await using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous);
        using var form = new MultipartFormDataContent
        {
            { new StringContent(chatId), "chat_id" },
            { new StreamContent(file), "document", fileName }
        };
        if (!string.IsNullOrWhiteSpace(caption))
        {
            form.Add(new StringContent(caption), "caption");
        }
        var message = await CallAsync("sendDocument", form, cancellationToken);
        return new TelegramSendResult
        {
            MessageId = message.TryGetProperty("message_id", out var id) ? id.GetInt64() : null,
            FileId = message.TryGetProperty("document", out var document) && document.TryGetProperty("file_id", out var fileId) ? fileId.GetString() : null
        };
    }

    public async Task<TelegramSendResult> SendMessageAsync(string chatId, string text, CancellationToken cancellationToken)
    {
        var message = await CallAsync("sendMessage", JsonContent.Create(new { chat_id = chatId, text }), cancellationToken);
        return new TelegramSendResult { MessageId = message.TryGetProperty("message_id", out var id) ? id.GetInt64() : null };
    }

    /// <summary>
    /// Asks getFile for the file's path on the server, then downloads it from the file address.
    /// </summary>
    public async Task DownloadFileAsync(string fileId, string destinationPath, CancellationToken cancellationToken)
    {
        var file = await CallAsync("getFile", JsonContent.Create(new { file_id = fileId }), cancellationToken);
        var filePath = file.TryGetProperty("file_path", out var path) ? path.GetString() : null;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new InvalidOperationException("Telegram did not return a download path for the file.");
        }
        using var response = await _client.GetAsync($"{_apiBaseUrl}/file/bot{_botToken}/{filePath}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Telegram file download failed ({(int)response.StatusCode}).", null, response.StatusCode);
        }
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        // CreateNew: a download never overwrites a file that is already there.
        await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous);
        await body.CopyToAsync(output, 1024 * 1024, cancellationToken);
    }

    /// <summary>
    /// Long-polls getUpdates: waits up to <paramref name="timeoutSeconds"/> for messages from
    /// <paramref name="offset"/> on, which also confirms every earlier update to the server.
    /// </summary>
    public async Task<IReadOnlyList<BotUpdate>> GetUpdatesAsync(long offset, int timeoutSeconds, CancellationToken cancellationToken)
    {
        var result = await CallAsync("getUpdates", JsonContent.Create(new { offset, timeout = timeoutSeconds }), cancellationToken);
        return result.EnumerateArray().Select(update => new BotUpdate(
                update.GetProperty("update_id").GetInt64(),
                update.TryGetProperty("message", out var message) && message.TryGetProperty("chat", out var chat) ? chat.GetProperty("id").ToString() : null,
                message.ValueKind == JsonValueKind.Object && message.TryGetProperty("text", out var text) ? text.GetString() : null))
            .ToList();
    }

    /// <summary>
    /// True when getMe accepts the token. A refused token gives false; an unreachable server or
    /// proxy throws, so the caller can tell the two apart.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _client.GetAsync($"{_apiBaseUrl}/bot{_botToken}/getMe", cancellationToken);
        var body = await ReadBodyAsync(response, cancellationToken);
        return body is { } reply && reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Calls a Bot API method and returns its "result"; a reply without "ok": true throws with
    /// the server's description, never with the address, which holds the token.
    /// </summary>
    private async Task<JsonElement> CallAsync(string method, HttpContent content, CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsync($"{_apiBaseUrl}/bot{_botToken}/{method}", content, cancellationToken);
        var body = await ReadBodyAsync(response, cancellationToken);
        if (body is { } reply && reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True && reply.TryGetProperty("result", out var result))
        {
            return result;
        }
        var description = body is { } error && error.TryGetProperty("description", out var text) ? text.GetString() : response.ReasonPhrase;
        throw new HttpRequestException($"Bot API {method} failed ({(int)response.StatusCode}: {description}).", null, response.StatusCode);
    }

    private static async Task<JsonElement?> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            // A proxy or gateway error page is not JSON; the status code then tells what happened.
            return null;
        }
    }

    public void Dispose() => _client.Dispose();
}

/// <summary>One received update: its id, and the chat and text of its message when it has one.</summary>
public sealed record BotUpdate(long UpdateId, string? ChatId, string? Text);
