/*
 * Runs FTP and S3-compatible backup jobs through a started AgentHost against the servers from
 * TestServers and checks what lands on them. Each test writes settings with WriteSettings,
 * triggers runs with BackupAsync and reads the returned run JSON for status, artifact counts and
 * error. Restore, the FTP connection test and cleanup go through the agent's HTTP API. Job, Ftp
 * and S3 build the anonymous settings objects and pass every secret through agent.Protect. The
 * last test calls static helpers of FtpBackupDestination and S3BackupDestination directly.
 */
using System.Text.Json;
using BackupAgent.Core.Models;
using BackupAgent.Services.Destinations;
using BackupAgent.Services.Security;

namespace BackupAgent.Tests;

/// <summary>
/// The FTP and S3 jobs through the started agent, against the real servers of <see cref="TestServers"/>.
/// </summary>
public class RemoteDestinationTests
{
    /// <summary>
    /// These values serve both for starting the servers and for the settings. A test that starts a
    /// server with other values makes the login or bucket deliberately fail.
    /// </summary>
    private const string Bucket = "backups";
    private const string FtpUser = "backup";
    private const string FtpPassword = "ftp-pass-1";

    /// <summary>
    /// A local copy is configured only when a local path is passed. Every job excludes *.tmp and
    /// never sends to Telegram.
    /// </summary>
    private static object Job(string id, string source, bool ftp = false, bool s3 = false, string? local = null) => new
    {
        Id = id, Name = id, SourcePath = source, ExcludePatterns = new[] { "*.tmp" }, SendToTelegram = false,
        SendToFtp = ftp, SendToS3 = s3, SendToLocal = local is not null, LocalPath = local ?? string.Empty
    };

    /// <summary>
    /// ftp.Port as a projection initializer gives the settings property the name Port.
    /// </summary>
    private static object Ftp(AgentHost agent, TestServers ftp) => new
    {
        Host = "127.0.0.1", ftp.Port, Username = FtpUser, PasswordEncrypted = agent.Protect(FtpPassword), RemotePath = "/backups"
    };

    /// <summary>
    /// The prefix defaults to "nightly". Passing url lets a test swap the endpoint, as the http
    /// check below does.
    /// </summary>
    private static object S3(AgentHost agent, TestServers s3, string prefix = "nightly", string? url = null) => new
    {
        Enabled = true, EndpointUrl = url ?? s3.Url, BucketName = Bucket, KeyPrefix = prefix,
        AccessKeyIdEncrypted = agent.Protect("test-key"), SecretAccessKeyEncrypted = agent.Protect("test-secret")
    };

    /// <summary>
    /// The sort lets two listings be compared with Assert.Equal whatever order the file system
    /// returns.
    /// </summary>
    private static string[] FilesUnder(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order().ToArray();

    [Fact]
    public async Task Ftp_FolderPerFileAndSingleFileArchive_SecondRunReusesCopiesThatStillExist()
    {
        using var agent = await AgentHost.StartAsync();
        var source = agent.MakeSource();
        var home = agent.Folder("ftp-home");
        using var ftp = await TestServers.StartFtpAsync(home, FtpUser, FtpPassword);
        // Two jobs share one server: the whole source folder, and the single file a.txt inside it.
        agent.WriteSettings(new { Ftp = Ftp(agent, ftp), Jobs = new[] { Job("folder", source, ftp: true), Job("file", Path.Combine(source, "a.txt"), ftp: true) } });

        var runs = await agent.BackupAsync();
        Assert.All(runs, run => Assert.Equal("Success", run.GetProperty("status").GetString()));
        // The folder job counts one FTP artifact per source file, two here.
        Assert.Equal(2, AgentHost.RunOf(runs, "folder").GetProperty("ftpArtifacts").GetInt32());
        var folderCopies = FilesUnder(Path.Combine(home, "backups", "folder"));
        Assert.Equal(2, folderCopies.Length);
        // Each file keeps its relative path on the server, with a suffix after its name, so
        // sub/b.txt appears as .../sub/b.txt-...
        Assert.Contains(folderCopies, path => path.Contains("/sub/b.txt-"));
        // The single-file job leaves one file whose content is the source text.
        var archive = Assert.Single(FilesUnder(Path.Combine(home, "backups", "file")));
        Assert.Equal("alpha", File.ReadAllText(archive));

        // The archive is gone from the server, so only it is sent again; the folder's files are reused.
        File.Delete(archive);
        runs = await agent.BackupAsync();
        Assert.All(runs.Take(2), run => Assert.Equal("Success", run.GetProperty("status").GetString()));
        Assert.Equal(2, AgentHost.RunOf(runs, "folder").GetProperty("ftpArtifacts").GetInt32());
        // The folder listing is identical, so its copies were neither rewritten under new names
        // nor added.
        Assert.Equal(folderCopies, FilesUnder(Path.Combine(home, "backups", "folder")));
        // A different name for the file job's copy shows it was uploaded again.
        Assert.NotEqual(archive, Assert.Single(FilesUnder(Path.Combine(home, "backups", "file"))));
    }

    [Fact]
    public async Task S3_FolderAndFile_SecondRunReusesExistingObjects_AndHttpEndpointIsRefused()
    {
        using var agent = await AgentHost.StartAsync();
        var source = agent.MakeSource();
        using var s3 = await TestServers.StartS3Async(Bucket);
        var jobs = new[] { Job("folder", source, s3: true), Job("file", Path.Combine(source, "a.txt"), s3: true) };
        agent.WriteSettings(new { S3 = S3(agent, s3), Jobs = jobs });

        var runs = await agent.BackupAsync();
        Assert.All(runs, run => Assert.Equal("Success", run.GetProperty("status").GetString()));
        var keys = await s3.KeysAsync(Bucket);
        // Three keys: two for the folder job and one for the file job, all under "nightly".
        Assert.Equal(3, keys.Count);
        Assert.Equal(2, keys.Count(key => key.StartsWith("nightly/folder/")));
        var archiveKey = Assert.Single(keys, key => key.StartsWith("nightly/file/"));

        // The archive object is gone, so only it is uploaded again; the folder's objects are reused.
        using (var client = s3.S3Client()) await client.DeleteObjectAsync(Bucket, archiveKey);
        runs = await agent.BackupAsync();
        Assert.All(runs.Take(2), run => Assert.Equal("Success", run.GetProperty("status").GetString()));
        Assert.Equal(2, AgentHost.RunOf(runs, "folder").GetProperty("s3Artifacts").GetInt32());
        var again = await s3.KeysAsync(Bucket);
        // The folder's keys after the second run equal the first run's keys less the deleted
        // archive, so nothing of the folder was uploaded again.
        Assert.Equal(keys.Where(key => key != archiveKey), again.Where(key => key.StartsWith("nightly/folder/")));
        Assert.NotEqual(archiveKey, Assert.Single(again, key => key.StartsWith("nightly/file/")));

        // The same settings with an http endpoint. The run of the file job must fail with this
        // exact message.
        agent.WriteSettings(new { S3 = S3(agent, s3, url: s3.Url.Replace("https:", "http:")), Jobs = jobs });
        runs = await agent.BackupAsync("file");
        Assert.Equal("Failed", runs[0].GetProperty("status").GetString());
        Assert.Equal("S3 endpoint must be an absolute HTTPS URL.", runs[0].GetProperty("error").GetString());
    }
    [Fact]
    public async Task Restore_RunsWhoseOnlyCopiesAreOnFtpOrS3_ComeBackDecrypted()
    {
        using var agent = await AgentHost.StartAsync();
        var source = agent.MakeSource();
        var file = Path.Combine(source, "a.txt");
        var local = agent.Folder("local");
        var home = agent.Folder("ftp-home");
        using var ftp = await TestServers.StartFtpAsync(home, FtpUser, FtpPassword);
        using var s3 = await TestServers.StartS3Async(Bucket);
        // Four jobs, each with its own local subfolder, and encryption turned on with a saved
        // password.
        agent.WriteSettings(new
        {
            Ftp = Ftp(agent, ftp), S3 = S3(agent, s3),
            Encryption = new { Enabled = true, PasswordEncrypted = agent.Protect("secret-password") },
            Jobs = new[]
            {
                Job("ftp-folder", source, ftp: true, local: Path.Combine(local, "1")), Job("ftp-file", file, ftp: true, local: Path.Combine(local, "2")),
                Job("s3-folder", source, s3: true, local: Path.Combine(local, "3")), Job("s3-file", file, s3: true, local: Path.Combine(local, "4"))
            }
        });
        var runs = await agent.BackupAsync();
        Assert.All(runs, run => Assert.True(run.GetProperty("encrypted").GetBoolean()));
        // Every file on the FTP home must carry the encrypted format that
        // BackupEncryption.IsEncryptedFile recognises.
        Assert.All(FilesUnder(home), path => Assert.True(BackupEncryption.IsEncryptedFile(path)));
        // Removing the local copies leaves FTP or S3 as the only source each restore can use.
        Directory.Delete(local, true);

        foreach (var run in runs)
        {
            var target = agent.Folder("restored-" + run.GetProperty("jobId").GetString());
            var operation = await agent.RestoreAsync(run.GetProperty("id").GetString()!, target);
            // operation.ToString() is the failure message, so a failed restore shows its whole
            // JSON.
            Assert.True(operation.GetProperty("status").GetString() == "Success", operation.ToString());
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
            // Folder jobs must restore both a.txt and sub/b.txt; file jobs must restore only
            // a.txt.
            if (run.GetProperty("jobId").GetString()!.EndsWith("folder"))
            {
                Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
                Assert.Equal(2, FilesUnder(target).Length);
            }
            else Assert.Single(FilesUnder(target));
        }
    }

    [Fact]
    public async Task FtpTest_TypedOrSavedPassword_ReportsEncryption_AndWrongPasswordFails()
    {
        using var agent = await AgentHost.StartAsync();
        using var ftp = await TestServers.StartFtpAsync(agent.Folder("ftp-home"), FtpUser, FtpPassword);
        agent.WriteSettings(new { Ftp = Ftp(agent, ftp) });
        // Posts to /api/ftp/test with the server's port and user. The mode defaults to Auto, and a
        // null or blank password is sent as given.
        async Task<JsonElement> Test(string host, string? password, string mode = "Auto")
        {
            var (_, body) = await agent.PostJsonAsync("/api/ftp/test", new { host, port = ftp.Port, username = FtpUser, password, remotePath = "/probe", encryptionMode = mode });
            return body;
        }

        var typed = await Test("127.0.0.1", FtpPassword);
        Assert.True(typed.GetProperty("ok").GetBoolean(), typed.ToString());
        // In Auto mode the server negotiates encryption, while mode "None" must report a plain
        // connection.
        Assert.True(typed.GetProperty("encrypted").GetBoolean());
        var plain = await Test("127.0.0.1", FtpPassword, "None");
        Assert.True(plain.GetProperty("ok").GetBoolean(), plain.ToString());
        Assert.False(plain.GetProperty("encrypted").GetBoolean());

        // A blank password means the saved one, but only for the saved host, port and user.
        Assert.True((await Test(" 127.0.0.1 ", "")).GetProperty("ok").GetBoolean());
        var otherHost = await Test("localhost", "");
        Assert.False(otherHost.GetProperty("ok").GetBoolean());
        Assert.Contains("Authentication failed", otherHost.GetProperty("message").GetString());

        var wrong = await Test("127.0.0.1", "wrong-password");
        Assert.False(wrong.GetProperty("ok").GetBoolean());
        // The message is the exception type name followed by the server's reply text.
        Assert.Equal("FtpAuthenticationException: Code: 530 Message: Authentication failed.", wrong.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Cleanup_DeletesExpiredFtpFilesAndS3Objects_LeavesObjectsOutsideThePrefix()
    {
        using var agent = await AgentHost.StartAsync();
        var file = Path.Combine(agent.MakeSource(), "a.txt");
        var home = agent.Folder("ftp-home");
        using var ftp = await TestServers.StartFtpAsync(home, FtpUser, FtpPassword);
        using var s3 = await TestServers.StartS3Async(Bucket);
        var jobs = new[] { Job("ftp", file, ftp: true), Job("s3", file, s3: true) };
        // The first pass runs only the s3 job under prefix "old", so its object lies outside the
        // prefix used afterwards.
        agent.WriteSettings(new { Ftp = Ftp(agent, ftp), S3 = S3(agent, s3, "old"), Jobs = jobs });
        var outside = (await agent.BackupAsync("s3"))[0].GetProperty("id").GetString();
        agent.WriteSettings(new { Ftp = Ftp(agent, ftp), S3 = S3(agent, s3), Jobs = jobs });
        // The first two run ids of the first "nightly" pass; these are the runs expected to be
        // marked pruned.
        var expired = (await agent.BackupAsync()).Select(run => run.GetProperty("id").GetString()).Take(2).ToArray();
        // Changing the file makes the third pass upload new copies, giving 2 FTP files and 3 S3
        // objects: one "old" and two "nightly".
        File.WriteAllText(file, "alpha 2");
        await agent.BackupAsync();
        Assert.Equal(2, FilesUnder(home).Length);
        Assert.Equal(3, (await s3.KeysAsync(Bucket)).Count);

        // Every run is made 40 days old; each job's newest success stays.
        AgentHost.AgeRuns(Path.Combine(agent.DataDirectory, "backup.db"), 40);

        var preview = await agent.GetJsonAsync("/api/cleanup/preview?retentionDays=30");
        // Cleanup is previewed first; the object of the run under "old" is the one reported as
        // unverified.
        Assert.Equal(2, preview.GetProperty("s3ObjectCount").GetInt32());
        Assert.Equal(1, preview.GetProperty("unverifiedS3ObjectCount").GetInt32());
        var (_, result) = await agent.PostJsonAsync("/api/cleanup/run", new { retentionDays = 30 });
        Assert.Equal(2, result.GetProperty("s3DeletedCount").GetInt32());
        Assert.Equal(0, result.GetProperty("s3FailedCount").GetInt32());
        Assert.Equal(1, result.GetProperty("unverifiedS3ObjectCount").GetInt32());
        // Only the newest FTP copy, with the changed text, remains.
        Assert.Equal("alpha 2", File.ReadAllText(Assert.Single(FilesUnder(home))));
        var keys = await s3.KeysAsync(Bucket);
        Assert.Equal(2, keys.Count);
        // The object under "old" stays in the bucket even though its run was aged too.
        Assert.Single(keys, key => key.StartsWith("old/s3/"));
        var pruned = (await agent.GetJsonAsync("/api/runs")).EnumerateArray()
            .Where(run => run.GetProperty("pruned").GetBoolean()).Select(run => run.GetProperty("id").GetString());
        // Only the first "nightly" pass's runs are marked pruned; the run under "old" is not.
        Assert.Equal(expired.Order(), pruned.Order());
        Assert.DoesNotContain(outside, pruned);
    }
    [Fact]
    public async Task RemoteFailures_RefusedLoginAndMissingBucket_LeaveAPartialRunNamingEach()
    {
        using var agent = await AgentHost.StartAsync();
        var file = Path.Combine(agent.MakeSource(), "a.txt");
        // The FTP server expects another password and the bucket has another name, so both uploads
        // fail, while the local copy succeeds.
        using var ftp = await TestServers.StartFtpAsync(agent.Folder("ftp-home"), FtpUser, "another-password");
        using var s3 = await TestServers.StartS3Async("other-bucket");
        agent.WriteSettings(new
        {
            Backup = new { MaxRetryCount = 0 }, Ftp = Ftp(agent, ftp), S3 = S3(agent, s3),
            Jobs = new[] { Job("file", file, ftp: true, s3: true, local: agent.Folder("local")) }
        });
        var run = (await agent.BackupAsync())[0];
        Assert.Equal("PartialSuccess", run.GetProperty("status").GetString());
        Assert.Equal(1, run.GetProperty("localArtifacts").GetInt32());
        // Each failing destination takes one line of the error, S3 first, then FTP.
        var error = run.GetProperty("error").GetString()!.Split(Environment.NewLine);
        Assert.Equal("S3-Compatible Cloud: S3 upload failed (AmazonS3Exception).", error[0]);
        Assert.Equal("FTP: FTP upload failed (FtpAuthenticationException: Code: 530 Message: Authentication failed.).", error[1]);
    }

    [Fact]
    public void RemoteNames_StayInsideTheRoot_AndDestinationFingerprintsIgnoreSecretsAndSpelling()
    {
        // Backslashes become slashes, doubled and trailing separators are dropped, and a leading
        // slash is added; null gives "/". A ".." segment throws.
        Assert.Equal("/a/b", FtpBackupDestination.NormalizeRemote("\\a//b\\"));
        Assert.Equal("/", FtpBackupDestination.NormalizeRemote(null!));
        Assert.Throws<InvalidOperationException>(() => FtpBackupDestination.NormalizeRemote("/a/../b"));
        // The leading separator is removed and backslashes become slashes. An empty segment such
        // as "a//b" throws.
        Assert.Equal("a/b.txt", FtpBackupDestination.SafeRelativePath("\\a\\b.txt"));
        Assert.Throws<InvalidOperationException>(() => FtpBackupDestination.SafeRelativePath("a//b"));

        // The password is cut out before the message is shortened, so no piece of it is left.
        var ftp = new BackupSettings { FtpHost = "Ftp.Example", FtpUsername = "u", FtpPassword = "secret-pass", FtpRemoteRoot = "/x/" };
        // The input is 195 dots plus the 11-character password, 206 characters in all. Shortening
        // to 200 before removing the password would have kept "secre", which the "secr" check
        // would catch.
        var message = FtpBackupDestination.SafeMessage(new IOException(new string('.', 195) + "secret-pass"), ftp);
        Assert.Equal(200, message.Length);
        Assert.DoesNotContain("secr", message);
        var sameFtp = new BackupSettings { FtpHost = " ftp.example ", FtpPort = 21, FtpUsername = "u", FtpPassword = "other", FtpRemoteRoot = "x" };
        // The fingerprints match despite host case and spaces, an unset port against 21, a
        // different password, and the root "/x/" against "x".
        Assert.Equal(FtpBackupDestination.CreateDestinationFingerprint(ftp), FtpBackupDestination.CreateDestinationFingerprint(sameFtp));
        sameFtp.FtpPort = 2121;
        // Changing only the port changes the fingerprint.
        Assert.NotEqual(FtpBackupDestination.CreateDestinationFingerprint(ftp), FtpBackupDestination.CreateDestinationFingerprint(sameFtp));

        var s3 = new BackupSettings { S3EndpointUrl = "https://S3.Example/", S3BucketName = "b", S3Region = "", S3KeyPrefix = "/p/", S3SecretAccessKey = "k1" };
        var sameS3 = new BackupSettings { S3EndpointUrl = "https://s3.example", S3BucketName = " b ", S3Region = "us-east-1", S3KeyPrefix = "p", S3SecretAccessKey = "k2" };
        // The fingerprints match despite endpoint case and trailing slash, spaces around the
        // bucket, an empty region against us-east-1, slashes around the prefix, and a different
        // secret.
        Assert.Equal(S3BackupDestination.CreateDestinationFingerprint(s3), S3BackupDestination.CreateDestinationFingerprint(sameS3));
        sameS3.S3KeyPrefix = "q";
        // Changing only the prefix changes the fingerprint.
        Assert.NotEqual(S3BackupDestination.CreateDestinationFingerprint(s3), S3BackupDestination.CreateDestinationFingerprint(sameS3));
    }
}
