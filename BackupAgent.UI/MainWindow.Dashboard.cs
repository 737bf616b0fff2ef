/*
 * Renders the dashboard side of the main window and the FTP settings form from the agent status
 * and the loaded settings. UpdateDashboardCards caches the license from a status, filters `_jobs`
 * down to enabled jobs, and hands both to UpdateServiceTiles and UpdateLastOperation. In both of
 * those, a null status means the agent could not be reached. The cleanup preview appears either as
 * a plain message or as a grid built row by row, with counts and sizes converted to Persian digits
 * by the static formatting helpers. LoadFtpToUi copies `_settings.Ftp` into the controls, shows a
 * mask in place of a stored password, and keeps the plain-FTP warning in step with the selected
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BackupAgent.Core.Models;

namespace BackupAgent.UI;

public partial class MainWindow : Window
{
    private bool _proxyPasswordMaskDisplayed;
    private bool _proxyProbeRunning;
    private bool _proxyProbeRequestedAgain;

    /// <summary>
    /// Last license seen in a status; it survives later null statuses, so the Telegram and Bale
    /// tiles keep using the last known license.
    /// </summary>
    private LicenseResponse? _lastLicense;
    /// <summary>
    /// True when the FTP password box holds ExistingSecretMask rather than a typed password, which
    /// LoadFtpToUi sets when an encrypted password is already stored.
    /// </summary>
    private bool _ftpPasswordMaskDisplayed;
    private BackupJobDefinition? _editingJob;
    private CleanupPreviewResponse? _lastCleanupPreview;
    private bool _s3AccessKeyMaskDisplayed;
    private bool _s3SecretKeyMaskDisplayed;
    private bool _sqlConnectionMaskDisplayed;
    private bool _loadingJobEditor;
    private bool _licensePromptShown;
    private const string PlansUrl = "https://vendor.example/products/backup-ai#plans";
    private DispatcherTimer? _requestCooldownTimer;
    private DateTime _requestCooldownUntil;
    private bool _requestPrefilled;

    private NavSection _currentSection = NavSection.Dashboard;
    private bool _syncingNavigation;
    private readonly SettingsManager _settingsManager;
    private readonly AgentApiClient _agentApiClient;
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _proxyProbeTimer;
    private readonly DispatcherTimer _proxyDebounceTimer;
    private string? _restoreInputFolder;
    private bool _runsLoadedOnce;
    private bool _encryptionMaskDisplayed;
    /// <summary>
    /// Starts as a new empty document rather than null, so the tile and FTP code can read it before
    /// settings are loaded.
    /// </summary>
    private AppSettingsDocument _settings = new();
    private const double MaxStartWidth = 1040;
    private const double MaxStartHeight = 700;

    /// <summary>
    /// Dot fills passed to SetTile: green for working, amber for something that needs configuring,
    /// red for stopped or unreachable, gray for inactive or unknown.
    /// </summary>
    private const string DotGreen = "#22C55E";
    private const string DotAmber = "#F59E0B";
    private const string DotRed = "#EF4444";
    private const string DotGray = "#CBD5E1";
    /// <summary>
    /// Shown in a password box in place of a stored secret; the box is never filled with the stored
    /// value itself.
    /// </summary>
    private const string ExistingSecretMask = "************";

    private void ShowCleanupMessage(string text)
    {
        CleanupSummaryGrid.Visibility = Visibility.Collapsed;
        CleanupSummaryTextBlock.Visibility = Visibility.Visible;
        CleanupSummaryTextBlock.Text = text;
    }

    /// <summary>
    /// Rebuilds the grid from nothing on every call, so cells, rows and columns from an earlier
    /// preview do not pile up. The column widths are 150 and 110, with the size column taking the
    /// remaining space.
    /// </summary>
    private void ShowCleanupTable(string countHeader, string sizeHeader, IEnumerable<CleanupRow> rows, IEnumerable<string> notes)
    {
        var grid = CleanupSummaryGrid;
        grid.Children.Clear();
        grid.RowDefinitions.Clear();
        grid.ColumnDefinitions.Clear();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var secondaryBrush = (Brush)FindResource("TextSecondary");
        var primaryBrush = (Brush)FindResource("TextPrimary");

        // The first header is fixed and the next two come from the caller, so one table layout
        // serves different preview kinds.
        AddCleanupRow(grid, new[] { "مقصد", countHeader, sizeHeader }, secondaryBrush, FontWeights.Normal, true, false);
        foreach (var row in rows)
        {
            AddCleanupRow(
                grid,
                new[] { row.Destination, PersianNumber(row.Count) + " فایل", PersianSize(row.Bytes) },
                primaryBrush,
                row.IsTotal ? FontWeights.SemiBold : FontWeights.Normal,
                false,
                row.IsTotal);
        }

        foreach (var note in notes)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var noteText = new TextBlock
            {
                Text = note,
                FontSize = 12,
                Foreground = secondaryBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            Grid.SetRow(noteText, grid.RowDefinitions.Count - 1);
            // Spans all three columns so long notes wrap across the full width instead of
            // squeezing into the first column.
            Grid.SetColumnSpan(noteText, 3);
            grid.Children.Add(noteText);
        }

        // Visibility flips only after the grid is fully built, making this the counterpart of
        // ShowCleanupMessage.
        CleanupSummaryTextBlock.Visibility = Visibility.Collapsed;
        grid.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Appends exactly one row, so the notes that ShowCleanupTable adds after the rows land below
    /// them. The header row is smaller; the total row gets space above it.
    /// </summary>
    private static void AddCleanupRow(Grid grid, string[] cells, Brush foreground, FontWeight weight, bool isHeader, bool isTotal)
    {
        // After this Add, the new row's index is `Count - 1`, which the cell placement below
        // relies on.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var column = 0; column < cells.Length; column++)
        {
            var cell = new TextBlock
            {
                Text = cells[column],
                Foreground = foreground,
                FontWeight = weight,
                FontSize = isHeader ? 12 : 13,
                Margin = new Thickness(0, isTotal ? 6 : 2, 8, 2)
            };
            Grid.SetRow(cell, grid.RowDefinitions.Count - 1);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Invariant N0 inserts commas, so 1234567 becomes "1,234,567". Digits are then mapped and the
    /// commas swapped for the Persian thousands separator. A minus sign passes through unchanged.
    /// </summary>
    private static string PersianNumber(long value) =>
        ToPersianDigits(value.ToString("N0", CultureInfo.InvariantCulture)).Replace(',', '٬');

    private static string PersianSize(long bytes)
    {
        // Units are binary (1024, 1024² and 1024³). Negative values fail every `>=` test and fall
        // into the bytes branch.
        var (size, unit) = bytes switch
        {
            >= 1073741824 => (bytes / 1073741824d, "گیگابایت"),
            >= 1048576 => (bytes / 1048576d, "مگابایت"),
            >= 1024 => (bytes / 1024d, "کیلوبایت"),
            _ => ((double)bytes, "بایت")
        };

        // "0.##" drops trailing zeros and rounds to two places. For example, 1536 bytes gives 1.5,
        // then "۱٫۵" plus the kilobyte unit, while 2048 gives just "۲".
        return ToPersianDigits(size.ToString("0.##", CultureInfo.InvariantCulture)).Replace('.', '٫') + " " + unit;
    }

    private static string ToPersianDigits(string text) =>
        new string(text.Select(c => c >= '0' && c <= '9' ? (char)('۰' + (c - '0')) : c).ToArray());

    private void UpdateDashboardCards(AgentStatusResponse? status)
    {
        // A null status leaves the cached license alone instead of clearing it.
        if (status is not null)
            _lastLicense = status.License;

        // Both cards get the same enabled-job list, taken from the local job definitions rather
        // than from the status.
        var enabledJobs = _jobs.Where(job => job.Enabled).ToList();
        UpdateServiceTiles(status, enabledJobs);
        UpdateLastOperation(status, enabledJobs);
    }

    private void UpdateServiceTiles(AgentStatusResponse? status, IReadOnlyList<BackupJobDefinition> enabledJobs)
    {
        // Telegram counts as licensed if the license says so or a bot token is already stored. In
        // the chain below, the first failing check sets the tile, so a blocked license outranks
        // missing configuration.
        var telegramLicensed = (_lastLicense?.Telegram ?? false) || !string.IsNullOrWhiteSpace(_settings.Telegram.BotTokenEncrypted);
        if (!_botsAllowed)
            SetTile(TelegramTileDot, TelegramTileText, DotGray, "غیرفعال تا فعال شدن لایسنس");
        else if (!telegramLicensed)
            SetTile(TelegramTileDot, TelegramTileText, DotAmber, "ربات تلگرام در لایسنس نیست");
        else if (!enabledJobs.Any(job => job.SendToTelegram))
            SetTile(TelegramTileDot, TelegramTileText, DotGray, "هیچ کاری به تلگرام نمی\u200Cفرستد");
        else if (string.IsNullOrWhiteSpace(_settings.Telegram.ChatId))
            SetTile(TelegramTileDot, TelegramTileText, DotAmber, "شناسهٔ چت تنظیم نشده");
        else
            SetTile(TelegramTileDot, TelegramTileText, DotGreen, _settings.Proxy.Enabled ? "فعال، از طریق پروکسی" : "فعال");

        // Same precedence as Telegram, except there is no per-job check, because Bale tiles only
        // need a chat id.
        var baleLicensed = (_lastLicense?.Bale ?? false) || !string.IsNullOrWhiteSpace(_settings.BaleNotifications.BotTokenEncrypted);
        if (!_botsAllowed)
            SetTile(BaleTileDot, BaleTileText, DotGray, "غیرفعال تا فعال شدن لایسنس");
        else if (!baleLicensed)
            SetTile(BaleTileDot, BaleTileText, DotAmber, "ربات بله در لایسنس نیست");
        else if (string.IsNullOrWhiteSpace(_settings.BaleNotifications.ChatId))
            SetTile(BaleTileDot, BaleTileText, DotAmber, "شناسهٔ چت تنظیم نشده");
        else
            SetTile(BaleTileDot, BaleTileText, DotGreen, "گزارش و هشدار فعال");

        // Without a status, the API tile goes red and the scheduler becomes unknown. The method
        // returns before any status fields are read.
        if (status is null)
        {
            SetTile(SchedulerTileDot, SchedulerTileText, DotGray, "نامشخص");
            SetTile(ApiTileDot, ApiTileText, DotRed, "سرویس در دسترس نیست");
            return;
        }

        SetTile(ApiTileDot, ApiTileText, DotGreen, "متصل");

        // Counts scheduled jobs as the agent reports them in `status.Jobs`, not from the local
        // list.
        var scheduledCount = status.Jobs.Count(job => job.Scheduled);
        var license = status.License;
        // Only a present license that disallows backup stops the scheduler tile. A null license
        // falls through to the checks below.
        if (license is not null && !license.AllowsBackup)
        {
            SetTile(SchedulerTileDot, SchedulerTileText, DotRed, "متوقف: لایسنس فعال نیست");
            return;
        }

        if (status.Status == "ConfigurationError")
        {
            SetTile(SchedulerTileDot, SchedulerTileText, DotRed, "خطای تنظیمات");
            return;
        }

        if (scheduledCount == 0)
        {
            SetTile(SchedulerTileDot, SchedulerTileText, DotGray, "هیچ کاری زمان\u200Cبندی نشده");
            return;
        }

        // A count of exactly one uses a fixed phrase; any other count is converted to Persian
        // digits.
        SetTile(SchedulerTileDot, SchedulerTileText, DotGreen,
            scheduledCount == 1
                ? "۱ کار زمان\u200Cبندی\u200Cشده"
                : ToPersianDigits(scheduledCount.ToString()) + " کار زمان\u200Cبندی\u200Cشده");
    }

    private void UpdateLastOperation(AgentStatusResponse? status, IReadOnlyList<BackupJobDefinition> enabledJobs)
    {
        // A null status, or any unmatched status value, gives the neutral dash badge.
        var (badgeText, badgeBackground, badgeForeground) = status?.LastBackupStatus switch
        {
            "Success" => ("✓ موفق", "#ECFDF3", "#166534"),
            "PartialSuccess" => ("⚠ موفقیت جزئی", "#FFFBEB", "#92400E"),
            "Failed" => ("✗ ناموفق", "#FEF2F2", "#991B1B"),
            _ => ("—", "#F1F5F9", "#64748B")
        };

        LastOpBadgeText.Text = badgeText;
        LastOpBadgeText.Foreground = Brush(badgeForeground);
        LastOpBadge.Background = Brush(badgeBackground);

        // The subtitle shows a date only when a completion time exists, and the job name prefix
        // only when a name is present.
        LastOpSubtitle.Text = status?.LastBackupCompletedAt is DateTime completedAt
            ? (string.IsNullOrWhiteSpace(status.LastBackupJobName) ? string.Empty : "کار «" + status.LastBackupJobName + "»، ") + PersianDateTime(completedAt)
            : "هنوز پشتیبانی انجام نشده";

        // A running job name takes precedence over the agent state. The leading bullet and spaces
        // from GetAgentStatusText are trimmed off.
        LastOpStateText.Text = status is null
            ? "سرویس در دسترس نیست"
            : !string.IsNullOrWhiteSpace(status.RunningJobName)
                ? "در حال پشتیبان\u200Cگیری: " + status.RunningJobName
                : GetAgentStatusText(status.Status).TrimStart('●', ' ');

        // Each destination type is listed once, in a fixed order, if at least one enabled job uses
        // it.
        var destinations = new List<string>();
        if (enabledJobs.Any(job => job.SendToLocal))
            destinations.Add("محلی / شبکه");
        if (enabledJobs.Any(job => job.SendToS3))
            destinations.Add("S3");
        if (enabledJobs.Any(job => job.SendToFtp))
            destinations.Add("FTP");
        if (enabledJobs.Any(job => job.SendToTelegram))
            destinations.Add(_botsAllowed ? "تلگرام" : "تلگرام (غیرفعال تا لایسنس)");

        // Having no enabled jobs is reported before having no destinations selected.
        LastOpDestinationsText.Text = enabledJobs.Count == 0
            ? "هیچ کار فعالی تعریف نشده"
            : destinations.Count == 0
                ? "هیچ مقصدی انتخاب نشده"
                : string.Join("، ", destinations);

        // A reported error wins over the status-based text. PartialSuccess or Failed without an
        // error text fall to the generic message.
        LastOpMessageText.Text = status is null
            ? "اطلاعات آخرین پشتیبان از سرویس خوانده نشد."
            : !string.IsNullOrEmpty(status.LastBackupError)
                ? status.LastBackupError
                : status.LastBackupStatus switch
                {
                    "Success" => "آخرین پشتیبان بدون خطا انجام شد.",
                    null => "هنوز پشتیبانی انجام نشده است.",
                    _ => "جزئیات در گزارش سرویس آمده است."
                };
    }

    private static void SetTile(Ellipse dot, TextBlock text, string color, string message)
    {
        dot.Fill = Brush(color);
        text.Text = message;
    }

    private void LoadFtpToUi()
    {
        var ftp = _settings.Ftp;
        FtpHostTextBox.Text = ftp.Host;
        // A port of zero or less shows 21, and an empty remote path shows "/backups".
        FtpPortTextBox.Text = (ftp.Port > 0 ? ftp.Port : 21).ToString();
        FtpUsernameTextBox.Text = ftp.Username;
        FtpRemotePathTextBox.Text = string.IsNullOrWhiteSpace(ftp.RemotePath) ? "/backups" : ftp.RemotePath;
        _ftpPasswordMaskDisplayed = !string.IsNullOrWhiteSpace(ftp.PasswordEncrypted);
        FtpPasswordBox.Password = _ftpPasswordMaskDisplayed ? ExistingSecretMask : string.Empty;
        FtpModeExplicitRadio.IsChecked = ftp.EncryptionMode == "Explicit";
        FtpModeNoneRadio.IsChecked = ftp.EncryptionMode == "None";
        // Any mode other than Explicit or None, including null, checks Auto. SelectedFtpMode makes
        // the same fallback when reading the form back.
        FtpModeAutoRadio.IsChecked = ftp.EncryptionMode is not ("Explicit" or "None");
        FtpAcceptAnyCertificateCheckBox.IsChecked = ftp.AcceptAnyCertificate;
        // Called directly so the warning and the checkbox state match the loaded mode even if no
        // Checked event runs.
        UpdateFtpWarning();
    }

    private string SelectedFtpMode()
    {
        if (FtpModeExplicitRadio.IsChecked == true)
            return "Explicit";

        if (FtpModeNoneRadio.IsChecked == true)
            return "None";

        return "Auto";
    }

    /// <summary>
    /// Each mode radio shares this handler, so the warning follows every change of selection.
    /// </summary>
    private void FtpMode_Checked(object sender, RoutedEventArgs e)
    {
        UpdateFtpWarning();
    }

    private void UpdateFtpWarning()
    {
        var plain = FtpModeNoneRadio.IsChecked == true;
        FtpPlainWarning.Visibility = plain ? Visibility.Visible : Visibility.Collapsed;
        // Plain FTP has no certificate, so the accept-any-certificate box is disabled, though its
        // checked value is left untouched.
        FtpAcceptAnyCertificateCheckBox.IsEnabled = !plain;
    }
}
