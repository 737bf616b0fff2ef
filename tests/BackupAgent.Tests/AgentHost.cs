/*
 * Each test gets a fresh agent process and an HttpClient bound to it. The constructor creates the
 * folders, writes any settings, picks a port and starts the process. StartAsync then polls the
 * root address and, once it answers, adds the key from the agent's api-key file as a default
 * header, which every later helper relies on. Output from both console streams is collected in one
 * buffer for failure messages. Dispose stops the process tree before deleting the root, and
 * AgeRuns edits the agent's SQLite database directly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BackupAgent.Stubs;
using Microsoft.Data.Sqlite;

namespace BackupAgent.Tests;

/// <summary>
/// Runs the agent as its own process, the way it is started on a machine: BackupAgent.dll with
/// BACKUPAI_DATA_DIR and BACKUPAI_API_PORT. Everything it writes stays under one temporary root.
/// </summary>
public sealed class AgentHost : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Root { get; }
    public string DataDirectory { get; }
    public int Port { get; }
    public HttpClient Client { get; }

    private AgentHost(object? settings, IDictionary<string, string>? environment, string? dataDirectory)
    {
        Root = Path.Combine(Path.GetTempPath(), "bai-tests", Guid.NewGuid().ToString("N"));
        DataDirectory = dataDirectory ?? Path.Combine(Root, "data");
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(DataDirectory);
        if (settings is not null) WriteSettings(settings);
        // FreePort reports a port that was free a moment ago; the agent gets it through
        // BACKUPAI_API_PORT and Client uses it as its base address.
        Port = FreePort();
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "BackupAgent.dll")}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root
        };
        start.Environment["BACKUPAI_DATA_DIR"] = DataDirectory;
        start.Environment["BACKUPAI_API_PORT"] = Port.ToString();
        // Extra variables are applied last, so a test can override the two set above.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        _process = Process.Start(start)!;
        // The two handlers can run on different threads, so both append under the lock that Output
        // takes; a null e.Data, sent when a stream closes, adds an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}"), Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <param name="dataDirectory">Another data directory than the one under Root, e.g. the test process's own.</param>
    public static async Task<AgentHost> StartAsync(object? settings = null, IDictionary<string, string>? environment = null, string? dataDirectory = null)
    {
        var host = new AgentHost(settings, environment, dataDirectory);
        // 150 attempts 200 ms apart give the agent about 30 seconds, plus request time, to answer.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            try
            {
                // The root answers without a key, so it can be polled before the key file is read.
                if ((await host.Client.GetAsync("/")).IsSuccessStatusCode)
                {
                    host.Client.DefaultRequestHeaders.Add("X-BackupAI-Key", File.ReadAllText(Path.Combine(host.DataDirectory, "api-key")).Trim());
                    return host;
                }
            }
            catch (HttpRequestException) { }
            // An exited process will never answer, so the loop stops early instead of using up its
            // attempts.
            if (host._process.HasExited) break;
            await Task.Delay(200);
        }

        host.Dispose();
        // Output is held in memory, so it is still readable after Dispose has removed Root.
        throw new InvalidOperationException("The agent did not start:\n" + host.Output);
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>A folder under the test's root, created empty.</summary>
    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>A source folder of a.txt, sub/b.txt and skip.tmp, the one an exclude pattern of *.tmp leaves out.</summary>
    public string MakeSource()
    {
        var source = Folder("source");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "beta");
        File.WriteAllText(Path.Combine(source, "skip.tmp"), "temporary");
        return source;
    }

    public static JsonElement RunOf(JsonElement[] runs, string jobId) => runs.First(run => run.GetProperty("jobId").GetString() == jobId);

    public void WriteSettings(object settings) =>
        File.WriteAllText(Path.Combine(DataDirectory, "appsettings.json"), JsonSerializer.Serialize(settings));

    /// <summary>Protects a secret the way the agent on this machine reads it (the DPAPI stand-in).</summary>
    public string Protect(string secret) =>
        Convert.ToBase64String(MachineKeyProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Path.Combine(DataDirectory, "machine.key")));

    public async Task<JsonElement> GetJsonAsync(string path)
    {
        var response = await Client.GetAsync(path);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> PostJsonAsync(string path, object? body = null)
    {
        var response = await Client.PostAsJsonAsync(path, body ?? new { });
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement (Undefined); Clone makes the element
        // independent of the parsed document.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>Queues a backup and waits until nothing is queued or running; returns the newest runs.</summary>
    public async Task<JsonElement[]> BackupAsync(string? jobId = null)
    {
        var (status, body) = await PostJsonAsync("/api/backup" + (jobId is null ? string.Empty : "?jobId=" + Uri.EscapeDataString(jobId)));
        Assert.True(status == HttpStatusCode.Accepted, body.ToString());
        await WaitIdleAsync();
        // The whole run list is returned, runs from earlier calls included; RunOf picks the first
        // run with a given job id.
        return (await GetJsonAsync("/api/runs")).EnumerateArray().ToArray();
    }

    public async Task WaitIdleAsync(int seconds = 120)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while ((await GetJsonAsync("/api/status")).GetProperty("queuedJobs").GetInt32() > 0)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The agent stayed busy:\n" + Output);
            await Task.Delay(200);
        }
    }

    /// <summary>Starts a restore of a run and polls it until it ends.</summary>
    public async Task<JsonElement> RestoreAsync(string runId, string target, string? password = null)
    {
        var (status, body) = await PostJsonAsync("/api/restore", new { runId, targetDirectory = target, password });
        Assert.True(status == HttpStatusCode.Accepted, body.ToString());
        var id = body.GetProperty("jobId").GetString();
        // 600 polls 200 ms apart allow about two minutes.
        for (var attempt = 0; attempt < 600; attempt++)
        {
            var operation = await GetJsonAsync($"/api/restore/{id}");
            // Any status but Running, success or failure, ends the wait and is returned for the
            // test to check.
            if (operation.GetProperty("status").GetString() != "Running") return operation;
            await Task.Delay(200);
        }

        throw new TimeoutException("The restore did not end.");
    }

    public void Dispose()
    {
        Client.Dispose();
        // Kill(true) also stops the process's children.
        try { if (!_process.HasExited) { _process.Kill(true); _process.WaitForExit(10000); } } catch (InvalidOperationException) { }
        _process.Dispose();
        // Deletion errors of these two kinds, such as a file still held open, are ignored so they
        // do not fail the test.
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Makes a run (or, without an id, every run) look the given number of days old.</summary>
    internal static void AgeRuns(string databaseFile, int days, string? runId = null)
    {
        using var connection = new SqliteConnection($"Data Source={databaseFile}");
        connection.Open();
        using var command = new SqliteCommand("UPDATE runs SET started_utc = @at WHERE @id IS NULL OR id = @id", connection);
        // started_utc is written as text in round-trip UTC form; days = 40 writes the current UTC
        // time minus 40 days.
        command.Parameters.AddWithValue("@at", DateTime.UtcNow.AddDays(-days).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'"));
        // A null runId is bound as DBNull, which makes @id IS NULL true and updates every row.
        command.Parameters.AddWithValue("@id", (object?)runId ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    internal static int FreePort()
    {
        // Port 0 lets the system choose; disposing the listener on return releases the port for
        // the agent.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
