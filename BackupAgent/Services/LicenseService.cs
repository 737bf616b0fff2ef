using Microsoft.Win32;
using BackupAgent.Core.Interfaces;
using BackupAgent.Core.Licensing;

namespace BackupAgent.Services;

/// <summary>
/// Loads the license file and validates it against this machine's ID. The
/// last result is cached; the file is re-read when it changes or after
/// 10 minutes, so the hot paths do no file I/O most of the time.
/// </summary>
public sealed class LicenseService
{
    private const string ClockKeyPath = @"SOFTWARE\BackupAI";
    private const string ClockValueName = "LicenseClock";
    private const string TrialValueName = "TrialStarted";
    /// <summary>
    /// Free-trial length measured from the first observation. The start is
    /// recorded in the registry and a file, so restarting the computer or the
    /// service does not extend it.
    /// </summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(10);
    private readonly ILoggerService _logger;
    private readonly string _licenseFile;
    private readonly string _trialFile;
    private readonly bool _useRegistry;
    private readonly object _lock = new();
    private LicenseStatus? _cached;
    private DateTime _cachedFileTimeUtc;
    private DateTime _cachedAtUtc;

    public LicenseService(ILoggerService logger)
        : this(logger, AgentPaths.LicenseFile, useRegistry: !AgentPaths.IsDevelopmentInstance)
    {
    }

    // Tests inject an explicit license path and can disable the machine clock so
    // local test/development installations cannot read or update the real
    // LocalMachine registry marker and affect an installed production service.
    public LicenseService(ILoggerService logger, string licenseFile,
        string? trialFile = null, bool useRegistry = true)
    {
        _trialFile = trialFile ?? AgentPaths.TrialFile;
        _useRegistry = useRegistry;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _licenseFile = licenseFile;
    }

    /// <summary>Current license state (instantly while the cache is fresh).</summary>
    public LicenseStatus GetStatus()
    {
        lock (_lock)
        {
            // A missing file maps to MinValue, so deleting or creating the license changes the key
            // and forces a re-read.
            DateTime fileTime = File.Exists(_licenseFile) ? File.GetLastWriteTimeUtc(_licenseFile) : DateTime.MinValue;
            // The cache is reused only while the file time is the same and the last check is under
            // ten minutes old.
            if (_cached is not null && fileTime == _cachedFileTimeUtc && DateTime.UtcNow - _cachedAtUtc < RecheckInterval)
            {
                return _cached;
            }

            string? text = null;
            try
            {
                if (File.Exists(_licenseFile))
                {
                    text = File.ReadAllText(_licenseFile);
                }
            }
            catch (IOException ex)
            {
                _logger.Warning($"License file could not be read ({ex.GetType().Name}).");
            }

            LicenseState? previous = _cached?.State;
            // Time never goes back more than a day behind the highest time
            // observed (persisted in the registry), so backdating the machine
            // clock cannot extend the license or the trial.
            DateTime now = EffectiveNowUtc();
            // Validation uses the clamped time, not the raw clock, so license expiry and the trial
            // share the same rollback guard.
            _cached = LicenseValidator.Validate(text, MachineIdentity.GetMachineId(), now);
            // No license at all: run the free trial from the first observation.
            if (_cached.State == LicenseState.Missing)
            {
                _cached = TrialStatus(_cached.MachineId, now);
            }
            _cachedFileTimeUtc = fileTime;
            _cachedAtUtc = DateTime.UtcNow;
            // Logs only on a state change, so the ten-minute rechecks do not repeat the same line.
            if (previous != _cached.State)
            {
                _logger.Info($"License state: {_cached.State}" +
                             $"{(_cached.Payload is null ? "." : $" (license {_cached.Payload.LicenseId}, expires {_cached.Payload.ExpiresAtUtc?.ToString("yyyy-MM-dd") ?? "never"}).")}");
            }

            return _cached;
        }
    }

    /// <summary>Validates <paramref name="licenseText"/> and persists it if it is for this machine.</summary>
    public LicenseStatus Activate(string licenseText)
    {
        // Validated outside the lock; only valid text for this machine is written, so a bad paste
        // never replaces a working license.
        LicenseStatus status = LicenseValidator.Validate(licenseText, MachineIdentity.GetMachineId(), EffectiveNowUtc());
        if (status.State != LicenseState.Valid)
        {
            return status;
        }

        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_licenseFile)!);
            // Writes to a temporary file and then moves it over the license, so a failed write
            // never leaves a half-written license file.
            string tempPath = _licenseFile + ".tmp";
            File.WriteAllText(tempPath, licenseText.Trim() + Environment.NewLine);
            File.Move(tempPath, _licenseFile, overwrite: true);
            // Clears the cache so the GetStatus call below re-reads the file just written.
            _cached = null;
        }

        _logger.Info($"License {status.Payload!.LicenseId} activated.");
        return GetStatus();
    }

    /// <summary>True when the current license permits the bot features.</summary>
    public bool BotsAllowed => GetStatus().BotsAllowed;

    /// <summary>
    /// Telegram bot token delivered inside the license; empty when the
    /// license carries none.
    /// </summary>
    public string TelegramBotToken => GetStatus().Secrets?.TelegramBotToken ?? string.Empty;

    /// <summary>Same as <see cref="TelegramBotToken"/> for the Bale bot.</summary>
    public string BaleBotToken => GetStatus().Secrets?.BaleBotToken ?? string.Empty;

    /// <summary>
    /// Status during the free trial, which starts at the first observation.
    /// </summary>
    private LicenseStatus TrialStatus(string machineId, DateTime nowUtc)
    {
        DateTime startedAt = TrialStartUtc(nowUtc);
        DateTime endsAt = startedAt + TrialLength;
        bool active = nowUtc < endsAt;
        return new LicenseStatus
        {
            State = active ? LicenseState.Trial : LicenseState.TrialExpired,
            MachineId = machineId,
            TrialEndsAtUtc = endsAt,
            DaysLeft = active ? Math.Max(1, (int)Math.Ceiling((endsAt - nowUtc).TotalDays)) : 0
        };
    }

    /// <summary>
    /// Trial start, recorded in the machine registry AND a file so losing
    /// either one does NOT restart the trial; the earliest recorded start
    /// wins. Malformed leftovers are ignored; a future timestamp is clamped
    /// to now.
    /// </summary>
    private DateTime TrialStartUtc(DateTime nowUtc)
    {
        DateTime? registryStart = null;
        DateTime? fileStart = null;

        try
        {
            if (_useRegistry && OperatingSystem.IsWindows())
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? key = root.OpenSubKey(ClockKeyPath);
                // Only a QWord value read back as long is accepted; any other type is ignored as a
                // malformed leftover.
                if (key?.GetValue(TrialValueName) is long ticks)
                {
                    registryStart = new DateTime(ticks, DateTimeKind.Utc);
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }

        try
        {
            if (File.Exists(_trialFile) &&
                long.TryParse(File.ReadAllText(_trialFile).Trim(), out long fileTicks))
            {
                fileStart = new DateTime(fileTicks, DateTimeKind.Utc);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // nowUtc is always in the list, so Min never sees an empty set; a future stored start
        // loses to now, which clamps it.
        DateTime started = (new[] { registryStart, fileStart, nowUtc }).Where(value => value.HasValue).Min()!.Value;
        // Rewrites when either store lacks the earliest start, so a deleted registry value or file
        // is restored from the other.
        if (registryStart != started || fileStart != started)
        {
            // Both stores empty means this is the first observation of the trial.
            if (registryStart is null && fileStart is null)
            {
                _logger.Info($"Free trial started; it ends {started + TrialLength:yyyy-MM-dd HH:mm} UTC.");
            }

            // Storage failures are swallowed inside, so the trial still runs from the computed
            // start if nothing can be persisted.
            SaveTrialStart(started);
        }

        return started;
    }

    private void SaveTrialStart(DateTime startedUtc)
    {
        try
        {
            if (_useRegistry && OperatingSystem.IsWindows())
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey key = root.CreateSubKey(ClockKeyPath, true)!;
                key.SetValue(TrialValueName, startedUtc.Ticks, RegistryValueKind.QWord);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_trialFile)!);
            File.WriteAllText(_trialFile, startedUtc.Ticks.ToString());
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
        }
    }

    /// <summary>
    /// High-water mark of observed time, stored in the registry: the greatest
    /// "now" the process has ever measured. A clock more than a day behind
    /// the mark is answered with the mark, so backdating cannot extend a
    /// license or trial. Non-Windows falls back to the plain clock.
    /// </summary>
    private DateTime EffectiveNowUtc()
    {
        DateTime observed = DateTime.UtcNow;
        if (!_useRegistry || !OperatingSystem.IsWindows())
        {
            return observed;
        }

        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = root.OpenSubKey(ClockKeyPath);
            DateTime highWater = key?.GetValue(ClockValueName) is long stored
                ? new DateTime(stored, DateTimeKind.Utc)
                : DateTime.MinValue;

            // Only a newer time moves the mark, so it never decreases.
            if (observed > highWater)
            {
                using RegistryKey writable = root.CreateSubKey(ClockKeyPath, true)!;
                writable.SetValue(ClockValueName, observed.Ticks, RegistryValueKind.QWord);
                return observed;
            }

            // More than a day behind the high-water mark counts as backdating;
            // smaller differences use the observed time.
            return highWater - observed > TimeSpan.FromDays(1) ? highWater : observed;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Without registry access the plain clock is used, with no rollback guard.
            return observed;
        }
    }
}
