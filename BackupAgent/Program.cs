using BackupAgent.Core.Interfaces;
using BackupAgent.Data;
using BackupAgent.Scheduling;
using BackupAgent.Services;
using BackupAgent.Services.Restore;
using BackupAgent.Services.Bots;

namespace BackupAgent;

internal class Program
{
	// Entry point. Startup is wrapped so that any failure is written to the log
	// instead of silently killing the Windows service — a service with no logs
	// is otherwise impossible to diagnose.
	private static void Main(string[] args)
	{
		// Early, best-effort progress log. If the service is later detected as
		// stuck on "Starting", this file shows how far initialization got and is
		// by far the fastest way to see which step hung.
		StartupLog.Write($"Starting. Host: {Environment.ProcessPath}; user: {Environment.UserName}; " +
			$"directory: {Environment.CurrentDirectory}; .NET {Environment.Version}.");

		// Runs on background .NET threads, so an unexpected exception there would
		// otherwise vanish. Recording it is the only way to find post-startup bugs.
		AppDomain.CurrentDomain.UnhandledException += (_, e) =>
			StartupLog.Write($"Fatal unhandled exception: {e.ExceptionObject}");

		// The Windows-service plumbing depends on these assemblies; when they were
		// deployed next to the service, load them explicitly from the application
		// directory before the host is built.
		if (OperatingSystem.IsWindows())
		{
			// Each of these assemblies is loaded only when the file actually sits in the
			// application directory. A missing file is skipped, and resolution is left to the
			// default loader.
			var appDir = AppContext.BaseDirectory;
			foreach (var assemblyName in new[] { "System.Diagnostics.EventLog.dll", "System.ServiceProcess.ServiceController.dll" })
			{
				var path = System.IO.Path.Combine(appDir, assemblyName);
				if (System.IO.File.Exists(path))
				{
		#pragma warning disable S3885
					// Loading happens before WebApplication.CreateBuilder, so UseWindowsService
					// below can bind to these copies.
					System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
		#pragma warning restore S3885
				}
			}
		}

		WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

		builder.Host.UseWindowsService(options =>
		{
			options.ServiceName = "BackupAIAgent";
		});

		// A settings file that cannot be read is skipped so the service still starts.
		if (File.Exists(AgentPaths.SettingsFile))
		{
			try
			{
				// optional is false because existence was just checked. A file that vanishes or
				// fails to parse here then surfaces as one of the caught exceptions.
				// reloadOnChange lets edits apply without a service restart.
				builder.Configuration.AddJsonFile(AgentPaths.SettingsFile, optional: false, reloadOnChange: true);
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidDataException)
			{
				StartupLog.Write($"Settings file could not be loaded; starting without it: {ex.Message}");
			}
		}

		// A single hosted service throwing must never take the whole API down.
		builder.Services.Configure<HostOptions>(options =>
		{
			options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
		});

		builder.Services.AddSingleton<FileLogger>();
		// This registration forwards to the FileLogger singleton rather than creating a second
		// logger. Both registrations share one instance and therefore one log file.
		builder.Services.AddSingleton<ILoggerService>(serviceProvider => serviceProvider.GetRequiredService<FileLogger>());

		// These must be singletons: every component reads and mutates the same
		// resolved settings object, so the API's settings reach the backup,
		// scheduler, cleanup, Bale and Telegram components.
		builder.Services.AddSingleton<LicenseService>();
		// The factory passes LicenseService explicitly, so the provider is built only after the
		// license singleton resolves.
		builder.Services.AddSingleton(serviceProvider => new RuntimeSettingsProvider(serviceProvider.GetRequiredService<LicenseService>()));
		builder.Services.AddSingleton<BackupDatabase>();
		builder.Services.AddSingleton<BackupCleanupService>();
		builder.Services.AddSingleton<AgentStateStore>();
		builder.Services.AddSingleton<AgentRuntimeState>();
		builder.Services.AddSingleton<AlertNotifier>();
		builder.Services.AddSingleton<BackupCoordinator>();
		builder.Services.AddSingleton<RestoreService>();
		builder.Services.AddSingleton<BotCommandHandler>();

		// These workers start with the host. Because of the Ignore setting above, a failure in one
		// of them stops that worker alone.
		builder.Services.AddHostedService<SchedulerWorker>();
		builder.Services.AddHostedService<BaleStartCommandWorker>();
		builder.Services.AddHostedService<TelegramStartCommandWorker>();

		// Listens on loopback only, so the management UI is reachable from this
		// machine but never exposed on the network.
		builder.WebHost.UseUrls(AgentPaths.ApiUrl);

		WebApplication app = builder.Build();

		// Build() has returned. If "Starting" still persists past this line, the
		// hang is in host startup (StartAsync) or the API bind.
		StartupLog.Write("Host built; starting services.");

		// The WebApplication is built before Kestrel is actually up, so logging
		// at build time would wrongly claim "listening" even when the bind fails.
		// ApplicationStarted fires once the server is truly listening.
		app.Lifetime.ApplicationStarted.Register(() => StartupLog.Write("Started; the local API is listening."));
		app.Lifetime.ApplicationStopping.Register(() => StartupLog.Write("Stopping."));

		// Every request under /api must carry the key held by the management client.
		string apiKey = ApiKey.LoadOrCreate();
		app.Use(async (context, next) =>
		{
			// StartsWithSegments matches "/api" and "/api/..." but not "/apix", so only the API
			// tree is guarded.
			if (context.Request.Path.StartsWithSegments("/api")
				&& !ApiKey.Matches(context.Request.Headers[ApiKey.HeaderName], apiKey))
			{
				context.Response.StatusCode = StatusCodes.Status401Unauthorized;
				await context.Response.WriteAsJsonAsync(new
				{
					message = "دسترسی رد شد: برنامهٔ مدیریت Backup AI باید با دسترسی Administrator اجرا شود."
				});
				// Returning without next() ends the pipeline, so no endpoint runs for a rejected
				// request.
				return;
			}

			await next();
		});

		// The root path is outside /api, so this status probe answers without a key.
		app.MapGet("/", () => Results.Ok(new { app = "Backup AI Agent", status = "Running" }));

		BackupApi.MapBackupApi(app);

		// This call blocks until the host stops, which is how the service process stays alive.
		app.Run();
	}
}
