// Stand-in for the Telegram and Bale Bot API servers, which these machines cannot reach. Both
// speak the same Bot API, so one small HTTP server plays either: started in-process on a free
// 127.0.0.1 port, it answers only the methods the agent calls (getMe, sendMessage, sendDocument,
// getFile and the file download, getUpdates), keeps every call and file it was sent so a test can
// read them back, and hands out the updates a test queues. Bots exist once a test adds their
// token; any other token is refused as the real servers refuse it.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BackupAgent.Stubs;

/// <summary>One call a bot made: its method, chat, text or caption, and any document it sent.</summary>
public sealed record BotApiCall(string Token, string Method, string? ChatId, string? Text, string? FileName, byte[]? Content, string? FileId, long? MessageId);

public sealed class BotApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, long> _bots = new();
    private readonly ConcurrentDictionary<string, (string Token, string Path, byte[] Content)> _files = new();
    private readonly List<BotApiCall> _calls = new();
    private readonly Dictionary<string, List<(long Id, object Update)>> _updates = new();
    private readonly object _lock = new();
    private TaskCompletionSource _updateQueued = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextId;

    /// <summary>The server's address, such as http://127.0.0.1:40123, for BACKUPAI_TELEGRAM_API_URL or BACKUPAI_BALE_API_URL.</summary>
    public string BaseUrl => _app.Urls.First();

    private BotApiServer()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The real servers take documents up to 50 MB; the agent's parts are at most 45 MB.
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 50 * 1024 * 1024);
        _app = builder.Build();
        _app.Map("/bot{token}/{method}", HandleAsync);
        _app.MapGet("/file/bot{token}/{**path}", (string token, string path) =>
            _files.Values.FirstOrDefault(file => file.Token == token && file.Path == path) is { Content: not null } file
                ? Results.Bytes(file.Content, "application/octet-stream")
                : Results.NotFound());
    }

    public static async Task<BotApiServer> StartAsync()
    {
        var server = new BotApiServer();
        await server._app.StartAsync();
        return server;
    }

    /// <summary>Makes a bot with this token exist; returns its id.</summary>
    public long AddBot(string token) => _bots.GetOrAdd(token, _ => Interlocked.Increment(ref _nextId));

    /// <summary>Queues a text message from a user in a private chat, for the bot's getUpdates; returns its update_id.</summary>
    public long QueueMessage(string token, long chatId, string text)
    {
        var updateId = Interlocked.Increment(ref _nextId);
        var update = new
        {
            update_id = updateId,
            message = new
            {
                message_id = Interlocked.Increment(ref _nextId),
                date = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                from = new { id = chatId, is_bot = false, first_name = "User" },
                chat = new { id = chatId, type = "private" },
                text
            }
        };
        lock (_lock)
        {
            if (!_updates.TryGetValue(token, out var queue)) _updates[token] = queue = new List<(long Id, object Update)>();
            queue.Add((updateId, update));
            _updateQueued.TrySetResult();
            _updateQueued = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        return updateId;
    }

    /// <summary>Every call made with this token, oldest first; getUpdates polls are not kept.</summary>
    public IReadOnlyList<BotApiCall> Received(string token)
    {
        lock (_lock) return _calls.Where(call => call.Token == token).ToList();
    }

    private async Task<IResult> HandleAsync(HttpContext context, string token, string method)
    {
        var (values, document) = await ReadParametersAsync(context.Request);
        if (!_bots.TryGetValue(token, out var botId))
        {
            return Error(401, "Unauthorized");
        }
        values.TryGetValue("chat_id", out var chatId);
        switch (method)
        {
            case "getMe":
                Record(new BotApiCall(token, method, null, null, null, null, null, null));
                return Ok(new { id = botId, is_bot = true, first_name = "Stand-in bot", username = $"standin{botId}_bot" });
            case "sendMessage":
                if (string.IsNullOrWhiteSpace(chatId)) return Error(400, "Bad Request: chat not found");
                if (!values.TryGetValue("text", out var text) || string.IsNullOrWhiteSpace(text)) return Error(400, "Bad Request: message text is empty");
                var messageId = Interlocked.Increment(ref _nextId);
                Record(new BotApiCall(token, method, chatId, text, null, null, null, messageId));
                return Ok(new { message_id = messageId, date = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), chat = new { id = chatId }, text });
            case "sendDocument":
                if (string.IsNullOrWhiteSpace(chatId)) return Error(400, "Bad Request: chat not found");
                if (document is null) return Error(400, "Bad Request: there is no document in the request");
                using (var memory = new MemoryStream())
                {
                    await document.CopyToAsync(memory);
                    var content = memory.ToArray();
                    var fileId = Guid.NewGuid().ToString("N");
                    var number = Interlocked.Increment(ref _nextId);
                    _files[fileId] = (token, $"documents/file_{number}", content);
                    values.TryGetValue("caption", out var caption);
                    Record(new BotApiCall(token, method, chatId, caption, document.FileName, content, fileId, number));
                    return Ok(new
                    {
                        message_id = number,
                        date = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        chat = new { id = chatId },
                        document = new { file_id = fileId, file_unique_id = fileId[..16], file_name = document.FileName, file_size = content.Length },
                        caption
                    });
                }
            case "getFile":
                Record(new BotApiCall(token, method, null, null, null, null, values.GetValueOrDefault("file_id"), null));
                return values.TryGetValue("file_id", out var id) && _files.TryGetValue(id, out var file) && file.Token == token
                    ? Ok(new { file_id = id, file_unique_id = id[..16], file_size = file.Content.Length, file_path = file.Path })
                    : Error(400, "Bad Request: invalid file_id");
            case "getUpdates":
                return Ok(await GetUpdatesAsync(token, values, context.RequestAborted));
            default:
                return Error(404, "Not Found: method not found");
        }
    }

    /// <summary>
    /// Updates below the offset count as confirmed and are dropped; the rest are returned. With a
    /// timeout and nothing queued, the call waits (long polling) until an update is queued.
    /// </summary>
    private async Task<object[]> GetUpdatesAsync(string token, Dictionary<string, string> values, CancellationToken aborted)
    {
        var offset = long.TryParse(values.GetValueOrDefault("offset"), out var parsedOffset) ? parsedOffset : 0;
        var timeout = int.TryParse(values.GetValueOrDefault("timeout"), out var seconds) ? seconds : 0;
        var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(timeout, 0, 50));
        while (true)
        {
            Task queued;
            lock (_lock)
            {
                if (_updates.TryGetValue(token, out var queue))
                {
                    queue.RemoveAll(item => item.Id < offset);
                    if (queue.Count > 0) return queue.Select(item => item.Update).ToArray();
                }
                queued = _updateQueued.Task;
            }
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return [];
            try { await queued.WaitAsync(left, aborted); }
            catch (TimeoutException) { return []; }
        }
    }

    private void Record(BotApiCall call)
    {
        lock (_lock) _calls.Add(call);
    }

    /// <summary>The Bot API takes parameters in the query, a urlencoded or multipart form, or a JSON object.</summary>
    private static async Task<(Dictionary<string, string> Values, IFormFile? Document)> ReadParametersAsync(HttpRequest request)
    {
        var values = request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        IFormFile? document = null;
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            foreach (var pair in form) values[pair.Key] = pair.Value.ToString();
            document = form.Files.GetFile("document");
        }
        else if (request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true)
        {
            using var json = await JsonDocument.ParseAsync(request.Body);
            foreach (var property in json.RootElement.EnumerateObject())
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.GetRawText();
        }
        return (values, document);
    }

    private static IResult Ok(object result) => Results.Json(new { ok = true, result });

    private static IResult Error(int code, string description) => Results.Json(new { ok = false, error_code = code, description }, statusCode: code);

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
