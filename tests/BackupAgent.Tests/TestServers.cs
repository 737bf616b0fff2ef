using System.Diagnostics;
using System.Net.Sockets;
using Amazon.S3;
using Amazon.S3.Model;
using BackupAgent.Core.Models;
using BackupAgent.Services.Destinations;

namespace BackupAgent.Tests;

/// <summary>
/// The real servers the FTP and S3 jobs meet here, each its own process on a free 127.0.0.1 port,
/// stopped when disposed: Debian's pyftpdlib (FTPS, explicit TLS offered) and moto_server over
/// HTTPS. Both use the certificate .ci/run makes in <see cref="CertificateFolder"/> and has this
/// machine trust, so no check in the agent is loosened.
/// </summary>
public sealed class TestServers : IDisposable
{
    public const string CertificateFolder = "/usr/local/share/backupai-test";
    private const string MotoServer = "/root/.pyenv/shims/moto_server";

    // A user with full rights on the folder the test made, over the TLS handler.
    private const string FtpScript = """
        import sys
        from pyftpdlib.authorizers import DummyAuthorizer
        from pyftpdlib.handlers import TLS_FTPHandler
        from pyftpdlib.servers import FTPServer
        port, user, password, home, cert, key = sys.argv[1:]
        authorizer = DummyAuthorizer()
        authorizer.add_user(user, password, home, perm="elradfmwMT")
        TLS_FTPHandler.authorizer, TLS_FTPHandler.certfile, TLS_FTPHandler.keyfile = authorizer, cert, key
        FTPServer(("127.0.0.1", int(port)), TLS_FTPHandler).serve_forever()
        """;

    private readonly Process _process;

    public int Port { get; }
    public string Url => $"https://127.0.0.1:{Port}";

    private TestServers(string file, IEnumerable<string> arguments, int port)
    {
        Port = port;
        if (!File.Exists(Path.Combine(CertificateFolder, "key.pem")))
            throw new InvalidOperationException($"No test certificate in {CertificateFolder}: run .ci/run (as root) once.");
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>An FTP server whose only user <paramref name="user"/> owns <paramref name="home"/>.</summary>
    public static Task<TestServers> StartFtpAsync(string home, string user, string password)
    {
        var port = AgentHost.FreePort();
        return ReadyAsync(new TestServers("/usr/bin/python3", new[]
        {
            "-c", FtpScript, port.ToString(), user, password, home,
            Path.Combine(CertificateFolder, "cert.pem"), Path.Combine(CertificateFolder, "key.pem")
        }, port));
    }

    /// <summary>moto_server over HTTPS with one empty bucket.</summary>
    public static async Task<TestServers> StartS3Async(string bucket)
    {
        var port = AgentHost.FreePort();
        var server = await ReadyAsync(new TestServers(File.Exists(MotoServer) ? MotoServer : "moto_server", new[]
        {
            "-H", "127.0.0.1", "-p", port.ToString(),
            "-c", Path.Combine(CertificateFolder, "cert.pem"), "-k", Path.Combine(CertificateFolder, "key.pem")
        }, port));
        using var client = server.S3Client();
        await client.PutBucketAsync(bucket);
        return server;
    }

    /// <summary>A client of this moto_server, built the way the agent builds its own.</summary>
    public AmazonS3Client S3Client() => S3BackupDestination.CreateClient(new BackupSettings
    {
        S3EndpointUrl = Url, S3AccessKeyId = "test-key", S3SecretAccessKey = "test-secret"
    });

    public async Task<List<string>> KeysAsync(string bucket)
    {
        using var client = S3Client();
        var response = await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket });
        return (response.S3Objects ?? new List<S3Object>()).Select(item => item.Key).Order().ToList();
    }

    private static async Task<TestServers> ReadyAsync(TestServers server)
    {
        for (var attempt = 0; attempt < 150 && !server._process.HasExited; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync("127.0.0.1", server.Port);
                return server;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }

        server.Dispose();
        throw new InvalidOperationException($"The test server on port {server.Port} did not start.");
    }

    public void Dispose()
    {
        try { if (!_process.HasExited) { _process.Kill(true); _process.WaitForExit(10000); } } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
