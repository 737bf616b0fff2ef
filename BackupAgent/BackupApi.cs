/*
 * Registers the agent's HTTP endpoints. Status and run history are read from the runtime state,
 * the coordinator and the database. Manual backups pass a licence check before they are queued on
 * the coordinator. A restore starts an operation that the client then polls by id. Helper
 * endpoints probe SQL Server and FTP settings and run retention cleanup. Handler parameters are
 * resolved per request from the route, the query, the JSON body or the service container, and most
 * handlers turn expected failures into status codes or into a 200 body with ok set to false.
 */
using BackupAgent.Core.Models;
using BackupAgent.Data;
using BackupAgent.Scheduling;
using BackupAgent.Services.Destinations;
using BackupAgent.Services;

namespace BackupAgent;

public static class BackupApi
{
    /// <summary>
    /// Call this on the built WebApplication. Each MapGet or MapPost adds one route; simple
    /// parameters come from the route or query, request classes from the JSON body, and the rest
    /// from registered services.
    /// </summary>
    public static void MapBackupApi(WebApplication app)
    {
        app.MapGet("/api/status", (
            AgentRuntimeState runtimeState,
            Scheduling.BackupCoordinator coordinator,
            Data.BackupDatabase database,
            RuntimeSettingsProvider settingsProvider,
            LicenseService licenseService) =>
        {
            var snapshot = runtimeState.GetSnapshot();
            // The running job is read once, so each job's running flag and the top-level
            // runningJobName come from the same value even if the coordinator moves on during the
            // loop.
            var running = coordinator.Running;
            var jobs = new List<object>();
            try
            {
                // Each configured job is joined with its database state row and its queue status.
                // A job with no state row gets null for every time and status field.
                foreach (var job in settingsProvider.LoadConfiguration().Jobs)
                {
                    var state = database.GetJobState(job.Id);
                    // nextRun is filled only when the job, its schedule and a state row all exist
                    // and are enabled, so a disabled job with an old NextDueUtc reports null.
                    // Every UTC time is converted to local time.
                    jobs.Add(new
                    {
                        id = job.Id,
                        name = job.Name,
                        enabled = job.Enabled,
                        scheduled = job.Enabled && job.Schedule.Enabled,
                        schedule = ScheduleCalculator.Describe(job.Schedule),
                        // These are read from the job's state row in the database.
                        nextRun = (job.Enabled && job.Schedule.Enabled && state is not null)
                            ? state.NextDueUtc?.ToLocalTime() : null,
                        retryAt = state?.RetryAtUtc?.ToLocalTime(),
                        lastRun = state?.LastRunUtc?.ToLocalTime(),
                        lastStatus = state?.LastStatus,
                        lastSuccess = state?.LastSuccessUtc?.ToLocalTime(),
                        queued = coordinator.IsQueued(job.Id),
                        running = running is not null &&
                                  string.Equals(running.JobId, job.Id, StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            catch
            {
            }

            // If loading the configuration or a state row throws, the jobs gathered so far are
            // still returned, so the status endpoint answers even without a readable settings
            // file. queuedJobs is a count, not the list of ids.
            return Results.Ok(new
            {
                status = snapshot.Status,
                generatedAt = DateTime.Now,
                startedAt = snapshot.StartedAt,
                lastBackupStartedAt = snapshot.LastBackupStartedAt,
                lastBackupCompletedAt = snapshot.LastBackupCompletedAt,
                lastBackupStatus = snapshot.LastBackupStatus?.ToString(),
                lastBackupFileName = snapshot.LastBackupFileName,
                lastBackupFileSize = snapshot.LastBackupFileSize,
                lastBackupRetryCount = snapshot.LastBackupRetryCount,
                lastTelegramMessageId = snapshot.LastTelegramMessageId,
                lastBackupError = snapshot.LastBackupError,
                lastBackupJobName = snapshot.LastBackupJobName,
                nextBackupAt = snapshot.NextBackupAt,
                runningJobName = running?.JobName,
                runningStartedAt = running?.StartedAt,
                queuedJobs = coordinator.QueuedJobIds.Count,
                license = LicenseView(licenseService.GetStatus()),
                jobs
            });
        });

        // jobId is read from the query string. When it is omitted or blank, every job is queued
        // through QueueAll; otherwise only the named job is queued.
        app.MapPost("/api/backup", (
            string? jobId,
            Scheduling.BackupCoordinator coordinator,
            RuntimeSettingsProvider settingsProvider,
            LicenseService licenseService) =>
        {
            var license = licenseService.GetStatus();
            // The licence check runs first, so a licence that does not allow backups returns 400
            // with its message before the configuration is read.
            if (!license.AllowsBackup)
            {
                return Results.BadRequest(new { message = license.Message });
            }

            try
            {
                if (string.IsNullOrWhiteSpace(jobId))
                {
                    // QueueAll returns how many jobs it actually queued, and a count of zero
                    // selects the alternate message text.
                    var count = coordinator.QueueAll("Manual");
                    return Results.Accepted(value: new
                    {
                        queued = count,
                        message = count == 0
                            ? "هیچ کار فعالی برای اجرا نبود یا همه در صف هستند."
                            : $"{count} کار در صف اجرا قرار گرفت."
                    });
                }

                // FindJob looks up the id in the freshly loaded configuration, and an unknown id
                // gives 404.
                var job = settingsProvider.LoadConfiguration().FindJob(jobId);
                if (job is null)
                {
                    return Results.NotFound(new { message = "کار پیدا نشد." });
                }

                // When TryQueue returns false the job was not added, yet the response is still
                // 202, with queued set to 0 and a different message.
                var queued = coordinator.TryQueue(job.Id, "Manual");
                return Results.Accepted(value: new
                {
                    queued = queued ? 1 : 0,
                    message = queued ? $"«{job.Name}» در صف اجرا قرار گرفت." : $"«{job.Name}» از قبل در صف یا در حال اجراست."
                });
            }
            catch (FileNotFoundException)
            {
                // A missing settings file surfaces here as FileNotFoundException from
                // LoadConfiguration and is turned into 400.
                return Results.BadRequest(new { message = "فایل تنظیمات پیدا نشد." });
            }
        });

        app.MapGet("/api/license", (LicenseService licenseService) =>
        {
            return Results.Ok(LicenseView(licenseService.GetStatus()));
        });

        app.MapPost("/api/license", (LicenseRequest request, LicenseService licenseService) =>
        {
            // A missing Text value is passed as an empty string, so Activate always receives a
            // non-null value.
            var result = licenseService.Activate(request.Text ?? string.Empty);
            // Only a Valid result counts as success; every other state returns the licence view
            // with 400.
            return result.State == Core.Licensing.LicenseState.Valid
                ? Results.Ok(LicenseView(result))
                : Results.BadRequest(LicenseView(result));
        });

        app.MapGet("/api/runs", (int? limit, string? jobId, BackupDatabase database) =>
        {
            // limit defaults to 100 rows. A blank jobId becomes null, and null is passed to
            // ListRuns instead of a job filter. canRetryFailedDestinations is true only for an
            // unpruned run that recorded at least one artifact or part; a run with zero in all
            // four counts reports false.
            return Results.Ok(database
                .ListRuns(limit ?? 100, string.IsNullOrWhiteSpace(jobId) ? null : jobId)
                .Select(run => new
                {
                    id = run.Id,
                    jobId = run.JobId,
                    jobName = run.JobName,
                    trigger = run.Trigger,
                    startedAt = run.StartedUtc.ToLocalTime(),
                    completedAt = run.CompletedUtc?.ToLocalTime(),
                    status = run.Status,
                    fileName = run.FileName,
                    fileSize = run.FileSize,
                    sourcePath = run.SourcePath,
                    error = run.Error,
                    encrypted = run.Encrypted,
                    pruned = run.Pruned,
                    legacy = run.Legacy,
                    archiveKind = run.ArchiveKind,
                    localArtifacts = run.LocalArtifactCount,
                    s3Artifacts = run.S3ArtifactCount,
                    ftpArtifacts = run.FtpArtifactCount,
                    telegramParts = run.TelegramPartCount,
                    canRetryFailedDestinations =
                        !run.Pruned &&
                        (run.LocalArtifactCount > 0 || run.S3ArtifactCount > 0 || run.FtpArtifactCount > 0 || run.TelegramPartCount > 0)
                }));
        });

        app.MapPost("/api/restore", (RestoreRequest request, Services.Restore.RestoreService restoreService) =>
        {
            try
            {
                // The target directory is trimmed, and null becomes empty, so checking it is left
                // to Start. The 202 response carries /api/restore/{id} as the URL to poll.
                var operation = restoreService.Start(request.RunId, request.TargetDirectory?.Trim() ?? string.Empty, request.Password);
                return Results.Accepted($"/api/restore/{operation.Id}", new { jobId = operation.Id });
            }
            catch (KeyNotFoundException)
            {
                // Start signals an unknown run id with KeyNotFoundException.
                return Results.NotFound(new { message = "این پشتیبان در سابقه پیدا نشد." });
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                // Argument and invalid-operation errors from Start become 400 with their message;
                // any other exception is not caught here.
                return Results.BadRequest(new { message = exception.Message });
            }
        });

        app.MapGet("/api/restore/{id}", (string id, Services.Restore.RestoreService restoreService) =>
        {
            // An unknown id gives 404 with no body. The operation id is returned as jobId, the
            // same field name the start endpoint uses.
            var operation = restoreService.Get(id);
            return operation is null
                ? Results.NotFound()
                : Results.Ok(new
                {
                    jobId = operation.Id,
                    status = operation.Status,
                    error = operation.Error,
                    message = operation.Progress.Message,
                    filesRestored = operation.Progress.FilesRestored,
                    startedAt = operation.StartedAt,
                    completedAt = operation.CompletedAt
                });
        });

        // Database discovery for the SQL job form.
        app.MapPost("/api/sql/databases", async (
            SqlTestRequest request,
            Services.FileLogger logger,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // The linked source stops the listing at whichever comes first, the client
                // aborting or 30 seconds passing.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var databases = await new Services.Sources.SqlServerBackupSource(logger)
                    .ListDatabasesAsync(request.ConnectionString, timeout.Token);
                return Results.Ok(new { ok = true, databases });
            }
            catch (Exception ex)
            {
                // Failures are returned as 200 with ok false and an empty list, so the form reads
                // the outcome from the body, not the status code.
                return Results.Ok(new { ok = false, databases = Array.Empty<string>(), message = ex.Message });
            }
        });

        // FTP connection probe.
        app.MapPost("/api/ftp/test", async (FtpTestRequest request, RuntimeSettingsProvider settingsProvider, CancellationToken cancellationToken) =>
        {
            try
            {
                var ftpHost = request.Host ?? string.Empty;
                var ftpUsername = request.Username ?? string.Empty;
                string ftpPassword;
                if (string.IsNullOrEmpty(request.Password))
                {
                    // A blank password falls back to the one already saved in the settings,
                    // but only when testing the saved server and account.
                    var saved = settingsProvider.LoadConfiguration();
                    // Host is compared trimmed and ignoring case, port exactly, and username with
                    // exact case. For example, changing only the port from 21 to 2121 removes the
                    // fallback, and the test runs with an empty password.
                    var sameServer =
                        string.Equals(saved.Document.Ftp.Host?.Trim(), ftpHost.Trim(), StringComparison.OrdinalIgnoreCase) &&
                        saved.Document.Ftp.Port == request.Port &&
                        string.Equals(saved.Document.Ftp.Username, ftpUsername, StringComparison.Ordinal);
                    ftpPassword = sameServer ? saved.FtpPassword ?? string.Empty : string.Empty;
                }
                else
                {
                    ftpPassword = request.Password;
                }

                // A throwaway BackupSettings holds only the FTP fields the probe needs. The remote
                // root defaults to "/" and the encryption mode to "Auto".
                var ftpSettings = new Core.Models.BackupSettings
                {
                    FtpHost = ftpHost,
                    FtpPort = request.Port,
                    FtpUsername = ftpUsername,
                    FtpPassword = ftpPassword,
                    FtpRemoteRoot = request.RemotePath ?? "/",
                    FtpEncryptionMode = request.EncryptionMode ?? "Auto",
                    FtpAcceptAnyCertificate = request.AcceptAnyCertificate
                };

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(45));
                // The returned flag tells whether the connection ended up encrypted, and it is
                // reported as encrypted.
                var usedEncryption = await FtpBackupDestination.TestConnectionAsync(
                    ftpSettings, timeout.Token);
                return Results.Ok(new { ok = true, encrypted = usedEncryption });
            }
            catch (Exception exception)
            {
                // The exception type name is put before its message, so the form can show which
                // kind of failure occurred.
                return Results.Ok(new
                {
                    ok = false,
                    encrypted = false,
                    message = exception.GetType().Name + ": " + exception.Message
                });
            }
        });

        // Retention cleanup: preview (counts only), then run.
        app.MapGet("/api/cleanup/preview", (int retentionDays, Services.BackupCleanupService cleanupService) =>
        {
            try
            {
                // CreatePreview reports an out-of-range retention with
                // ArgumentOutOfRangeException, which becomes 400; any other failure becomes a
                // problem response.
                return Results.Ok(cleanupService.CreatePreview(retentionDays));
            }
            catch (ArgumentOutOfRangeException)
            {
                return Results.BadRequest(new
                {
                    message = "مدت نگهداری باید بین ۱ تا ۳۶۵۰ روز باشد."
                });
            }
            catch
            {
                return Results.Problem("پیش‌نمایش پاک‌سازی در سرویس انجام نشد.");
            }
        });

        app.MapPost("/api/cleanup/run", async (
            CleanupRequest request,
            Services.BackupCleanupService cleanupService,
            IHostApplicationLifetime lifetime) =>
        {
            try
            {
                // The cleanup is tied to ApplicationStopping, not to the request token. A client
                // disconnecting does not stop it, but host shutdown does, and that case answers
                // 503.
                var result = await cleanupService.ExecuteAsync(request.RetentionDays, lifetime.ApplicationStopping);
                return Results.Ok(result);
            }
            catch (ArgumentOutOfRangeException)
            {
                return Results.BadRequest(new
                {
                    message = "مدت نگهداری باید بین ۱ تا ۳۶۵۰ روز باشد."
                });
            }
            catch (OperationCanceledException)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
            catch
            {
                return Results.Problem("پاک‌سازی در سرویس انجام نشد.");
            }
        });
    }

    /// <summary>
    /// Used by the status and licence endpoints. A null Payload or null Secrets gives null or false
    /// fields, and the two bot flags only tell whether a token is non-blank, never the token
    /// itself.
    /// </summary>
    private static object LicenseView(Core.Licensing.LicenseStatus status) => new
    {
        state = status.State.ToString(),
        message = status.Message,
        machineId = status.MachineId,
        licenseId = status.Payload?.LicenseId,
        customer = status.Payload?.Customer,
        plan = status.Payload?.Plan,
        issuedAt = status.Payload?.IssuedAtUtc.ToLocalTime(),
        expiresAt = status.Payload?.ExpiresAtUtc?.ToLocalTime(),
        lastValidDay = status.Payload?.LastValidDay,
        allowsBackup = status.AllowsBackup,
        botsAllowed = status.BotsAllowed,
        botsConfigured = !string.IsNullOrWhiteSpace(status.Secrets?.TelegramBotToken),
        baleConfigured = !string.IsNullOrWhiteSpace(status.Secrets?.BaleBotToken),
        daysLeft = status.DaysLeft,
        trialEndsAt = status.TrialEndsAtUtc?.ToLocalTime()
    };
}

public sealed class LicenseRequest
{
    public string? Text { get; set; }
}
