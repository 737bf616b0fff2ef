/*
 * Drives the settings and dashboard side of the main window. Load and tab handlers start timers
 * and trigger proxy probes. Changes to the proxy controls are validated and then restart a
 * debounce timer. The probe opens a Telegram connection through the proxy and reports the result
 * on a coloured status lamp. The status poll reads the agent API and passes the result to the
 * dashboard views, including the last and next backup panels. Save handlers for Telegram, proxy,
 * S3, general and Bale settings validate the controls, copy values into the shared _settings
 * object and persist it through _settingsManager. Stored secrets are shown as ExistingSecretMask,
 * and mask flags tell a placeholder apart from a newly typed value.
 */
using Microsoft.Win32;
using BackupAgent.Core.Models;
using BackupAgent.Services;
using BackupAgent.Core.Licensing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;

namespace BackupAgent.UI;

public partial class MainWindow
{
    /// <summary>
    /// Starts the 5-second status poll and the 30-second probe timer, then shows a first status.
    /// The proxy lamp is reset to its not-checked state, and a probe runs at once only if the proxy
    /// tab is already open.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _statusTimer.Start();
        _proxyProbeTimer.Start();
        await RefreshAgentStatusAsync();
        UpdateProxyStatus("وضعیت پروکسی بررسی نشده است.", "#94A3B8");
        if (IsProxyTabSelected()) await ProbeProxyConnectionAsync();
    }
    /// <summary>
    /// Stops all three timers so their Tick handlers no longer fire once the window has closed.
    /// </summary>
    private void MainWindow_Closed(object sender, EventArgs e)
    {
        _statusTimer.Stop();
        _proxyProbeTimer.Stop();
        _proxyDebounceTimer.Stop();
    }
    private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as combo boxes inside the tabs.
        // Only events raised by the tab control itself are handled, and anything before load is
        // ignored.
        if (!ReferenceEquals(e.Source, MainTabControl) || !IsLoaded) return;
        // Any pending debounced probe is dropped on a tab switch. Entering the proxy tab starts a
        // fresh probe instead, fire-and-forget because this handler is synchronous.
        _proxyDebounceTimer.Stop();
        if (IsProxyTabSelected()) _ = ProbeProxyConnectionAsync();
        if (IsRestoreTabSelected()) OnRestoreTabSelected();
    }
    private void ProxyConfiguration_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Disabling the proxy cancels any pending debounced probe and shows the disabled state
        // without validating the other fields.
        if (!IsProxyEnabled()) { UpdateProxyStatus("پروکسی غیرفعال است.", "#94A3B8"); _proxyDebounceTimer.Stop(); return; }
        // Any exception from building the settings is shown as unreadable settings instead of
        // being propagated.
        ProxySettings proxy; try { proxy = BuildRuntimeProxySettings(); } catch { UpdateProxyStatus("تنظیمات پروکسی قابل خواندن نیست.", "#DC2626"); return; }
        // Incomplete settings stop any pending probe. Valid ports are 1 to 65535, so an empty
        // host, port 0 or port 70000 all land here.
        if (proxy.Type == ProxyType.None || string.IsNullOrWhiteSpace(proxy.Host) || proxy.Port is <= 0 or > 65535)
        { UpdateProxyStatus("تنظیمات پروکسی ناقص است.", "#D97706"); _proxyDebounceTimer.Stop(); return; }
        UpdateProxyStatus("تنظیمات تغییر کرد؛ اتصال در حال بررسی است...", "#2563EB");
        // Stop then Start restarts the 800 ms countdown, so a burst of keystrokes yields one probe
        // 800 ms after the last change.
        _proxyDebounceTimer.Stop();
        _proxyDebounceTimer.Start();
    }
    /// <summary>
    /// Recognises the proxy tab by a substring of its header text, so changing that header changes
    /// which tab triggers probing.
    /// </summary>
    private bool IsProxyTabSelected() => MainTabControl.SelectedItem is TabItem tab && tab.Header?.ToString()?.Contains("پروکسی", StringComparison.Ordinal) == true;
    /// <summary>
    /// True only when the enable box is checked and the selected type item has a Tag other than
    /// None, compared case-insensitively. No selected item counts as disabled.
    /// </summary>
    private bool IsProxyEnabled() => ProxyEnabledCheckBox.IsChecked == true && ProxyTypeComboBox.SelectedItem is ComboBoxItem selected && !string.Equals(selected.Tag?.ToString(), nameof(ProxyType.None), StringComparison.OrdinalIgnoreCase);
    private async Task ProbeProxyConnectionAsync()
    {
        if (!IsProxyTabSelected()) return;
        if (!IsProxyEnabled()) { UpdateProxyStatus("پروکسی غیرفعال است.", "#94A3B8"); return; }
        // Only one probe runs at a time. A request that arrives during a run is remembered and
        // replayed through the debounce timer when the run ends.
        if (_proxyProbeRunning) { _proxyProbeRequestedAgain = true; return; }
        ProxySettings proxy; try { proxy = BuildRuntimeProxySettings(); } catch { UpdateProxyStatus("تنظیمات پروکسی قابل خواندن نیست.", "#DC2626"); return; }
        if (string.IsNullOrWhiteSpace(proxy.Host) || proxy.Port is <= 0 or > 65535) { UpdateProxyStatus("تنظیمات پروکسی ناقص است.", "#D97706"); return; }

        string token;
        // A failure to read the token gets its own message, separate from a blank token, which
        // instead asks for Telegram to be set up first.
        try { token = GetCurrentBotToken(); } catch { UpdateProxyStatus("خواندن تنظیمات امن تلگرام ممکن نشد.", "#DC2626"); return; }
        if (string.IsNullOrWhiteSpace(token)) { UpdateProxyStatus("برای بررسی اتصال، ابتدا تلگرام را تنظیم کنید.", "#D97706"); return; }

        UpdateProxyStatus("در حال بررسی اتصال پروکسی و تلگرام...", "#2563EB");
        // The running flag is set only after every early return, so no validation path can leave
        // it stuck at true.
        _proxyProbeRunning = true;
        try
        {
            // The 8-second limit covers the whole connection test. If it expires, the resulting
            // OperationCanceledException gets the timeout message instead of the generic failure.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var telegram = new TelegramService(token, proxy);
            var ok = await telegram.TestConnectionAsync(timeout.Token);
            UpdateProxyStatus(ok ? "پروکسی و تلگرام متصل‌اند." : "تلگرام پاسخ معتبر نداد.", ok ? "#16A34A" : "#DC2626");
        }
        catch (OperationCanceledException) { UpdateProxyStatus("بررسی اتصال بیش از ۸ ثانیه طول کشید.", "#DC2626"); }
        catch { UpdateProxyStatus("اتصال پروکسی و تلگرام برقرار نشد.", "#DC2626"); }
        finally
        {
            _proxyProbeRunning = false;
            // The running flag is cleared before the replay request is checked, so the debounced
            // probe can start. The replay is skipped if the user has left the proxy tab.
            if (_proxyProbeRequestedAgain) { _proxyProbeRequestedAgain = false; if (IsProxyTabSelected()) { _proxyDebounceTimer.Stop(); _proxyDebounceTimer.Start(); } }
        }
    }

    /// <summary>
    /// Sets the message and paints the lamp's fill and outline with one brush. The color must be a
    /// string ColorConverter can parse, such as #RRGGBB, otherwise the conversion throws.
    /// </summary>
    private void UpdateProxyStatus(string text, string color)
    {
        ProxyStatusTextBlock.Text = text;
        var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        ProxyStatusLamp.Fill = brush;
        ProxyStatusLamp.Stroke = brush;
    }

    /// <summary>
    /// Copies persisted settings into the controls, then loads the jobs, alerts, encryption and FTP
    /// sections.
    /// </summary>
    private void LoadSettingsToUi()
    {
        ChatIdTextBox.Text = _settings.Telegram.ChatId;

        ProxyEnabledCheckBox.IsChecked = _settings.Proxy.Enabled;
        // Selects the type item whose Tag matches the stored type name case-insensitively. An
        // unknown or empty type falls back to the first item.
        ProxyTypeComboBox.SelectedItem = ProxyTypeComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), _settings.Proxy.Type, StringComparison.OrdinalIgnoreCase)) ?? ProxyTypeComboBox.Items[0];
        ProxyHostTextBox.Text = _settings.Proxy.Host;
        // A port of 0 or less is shown as an empty box instead of a number.
        ProxyPortTextBox.Text = _settings.Proxy.Port > 0 ? _settings.Proxy.Port.ToString() : string.Empty;
        ProxyUsernameTextBox.Text = _settings.Proxy.Username;
        // Stored passwords are not decrypted into the UI. When an encrypted value exists, the box
        // shows ExistingSecretMask and the flag records that its content is the placeholder.
        _proxyPasswordMaskDisplayed = !string.IsNullOrWhiteSpace(_settings.Proxy.PasswordEncrypted);
        ProxyPasswordBox.Password = _proxyPasswordMaskDisplayed ? ExistingSecretMask : string.Empty;

        // تنظیمات مقصد آپلود ابری - S3
        S3EndpointTextBox.Text = _settings.S3.EndpointUrl;
        S3BucketTextBox.Text = _settings.S3.BucketName;
        // A blank stored region is shown as us-east-1, the same default used when saving.
        S3RegionTextBox.Text = string.IsNullOrWhiteSpace(_settings.S3.Region) ? "us-east-1" : _settings.S3.Region;
        S3KeyPrefixTextBox.Text = _settings.S3.KeyPrefix;
        // The two S3 keys follow the same mask rule as the proxy password, each with its own flag.
        _s3AccessKeyMaskDisplayed = !string.IsNullOrWhiteSpace(_settings.S3.AccessKeyIdEncrypted);
        _s3SecretKeyMaskDisplayed = !string.IsNullOrWhiteSpace(_settings.S3.SecretAccessKeyEncrypted);
        S3AccessKeyPasswordBox.Password = _s3AccessKeyMaskDisplayed ? ExistingSecretMask : string.Empty;
        S3SecretKeyPasswordBox.Password = _s3SecretKeyMaskDisplayed ? ExistingSecretMask : string.Empty;

        BaleChatIdTextBox.Text = _settings.BaleNotifications.ChatId;

        MaxPartSizeTextBox.Text = _settings.Backup.MaxPartSizeMB.ToString();
        MaxRetryCountTextBox.Text = _settings.Backup.MaxRetryCount.ToString();
        DeleteTemporaryFilesCheckBox.IsChecked = _settings.Backup.DeleteTemporaryFiles;

        LoadJobsToUi();
        LoadAlertsToUi();
        LoadEncryptionToUi();
        LoadFtpToUi();

        StatusTextBlock.Text = string.Empty;
    }

    /// <summary>
    /// Polls the agent API. A null response is shown as unknown state and any exception as service
    /// unreachable. Both cases clear the health and dashboard cards by passing null.
    /// </summary>
    private async Task RefreshAgentStatusAsync()
    {
        try
        {
            var status = await _agentApiClient.GetStatusAsync();
            if (status is null)
            {
                UpdateHealth(null);
                UpdateDashboardCards(null);
                AgentStatusTextBlock.Text = "● نامشخص";
                return;
            }

            AgentStatusTextBlock.Text = GetAgentStatusText(status.Status);
            if (!string.IsNullOrWhiteSpace(status.RunningJobName))
            {
                // A running job name replaces the plain status text. The suffix shows QueuedCount
                // - 1, so a count of 3 gives +2 and a count of 1 or less shows no suffix.
                AgentStatusTextBlock.Text = $"● در حال پشتیبان‌گیری: {status.RunningJobName}{(status.QueuedCount > 1 ? $" (+{status.QueuedCount - 1} در صف)" : string.Empty)}";
            }
            UpdateJobsOverview(status); UpdateHealth(status); ShowLicense(status.License);
            UpdateDashboardCards(status);
            ShowLastBackup(status);
            ShowNextBackup(status);
        }
        catch
        {
            UpdateHealth(null);
            UpdateDashboardCards(null);
            AgentStatusTextBlock.Text = "● سرویس در دسترس نیست";
            StatusTextBlock.Text = "اتصال به سرویس برقرار نیست.";
        }
    }

    /// <summary>
    /// Maps agent status names to display text. An unrecognised name is shown as it is after the
    /// bullet, and null falls back to the unknown text.
    /// </summary>
    private static string GetAgentStatusText(string status) => status switch
    {
        "Running" => "● فعال",
        "BackupRunning" => "● در حال پشتیبان‌گیری...",
        "BackupFailed" => "● آخرین پشتیبان‌گیری ناموفق",
        "Disabled" => "● پشتیبان‌گیری غیرفعال",
        "ConfigurationError" => "● خطای تنظیمات",
        "Unlicensed" => "● بدون لایسنس معتبر",
        "Stopped" => "● متوقف",
        _ => "● " + (status ?? "نامشخص")
    };

    private async void BackupNowButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The clicked button stays disabled through the request and the refresh that follows.
            // It is re-enabled in finally even when the request fails.
            if (sender is Button button) button.IsEnabled = false;
            var response = await _agentApiClient.QueueBackupAsync();
            // A null response or a null message falls back to a generic request-sent text.
            StatusTextBlock.Text = response?.Message ?? "درخواست پشتیبان‌گیری ارسال شد.";
            await RefreshAgentStatusAsync();
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = "✗ ارسال درخواست پشتیبان‌گیری ناموفق بود: " + ex.Message;
        }
        finally
        {
            if (sender is Button button) button.IsEnabled = true;
        }
    }

    private void ShowLastBackup(AgentStatusResponse status)
    {
        // With no completion time, every field shows a placeholder and the badge uses the neutral
        // colours.
        if (status.LastBackupCompletedAt is null)
        {
            LastBackupTimeText.Text = "هنوز اجرا نشده";
            LastBackupJobText.Text = LastBackupFileText.Text = LastBackupSizeText.Text = "—";
            SetLastBackupBadge("—", "#F1F5F9", "#334155");
            return;
        }

        LastBackupTimeText.Text = status.LastBackupCompletedAt.Value.ToString("yyyy-MM-dd  HH:mm");
        LastBackupJobText.Text = string.IsNullOrWhiteSpace(status.LastBackupJobName) ? "—" : status.LastBackupJobName;
        LastBackupFileText.Text = status.LastBackupFileName ?? "—";
        LastBackupFileText.ToolTip = status.LastBackupFileName;
        // The retry count is appended after the formatted size only when it is above zero.
        LastBackupSizeText.Text = FormatSize(status.LastBackupFileSize) + (status.LastBackupRetryCount > 0 ? $"   ·   {status.LastBackupRetryCount} تلاش مجدد" : string.Empty);

        switch (status.LastBackupStatus)
        {
            case "Success": SetLastBackupBadge("موفق", "#ECFDF3", "#166534"); break;
            case "PartialSuccess": SetLastBackupBadge("موفقیت جزئی", "#FFFBEB", "#92400E"); break;
            case "Failed": SetLastBackupBadge("ناموفق", "#FEF2F2", "#991B1B"); break;
            // Unknown status names are shown unchanged on the neutral badge, and a null status
            // shows a dash.
            default: SetLastBackupBadge(status.LastBackupStatus ?? "—", "#F1F5F9", "#334155"); break;
        }
    }

    private void ShowNextBackup(AgentStatusResponse status)
    {
        // Picks the enabled job that is due soonest, taking a pending retry time in preference to
        // its normal next run. Jobs with neither time are skipped.
        var nearestJob = status.Jobs
            .Where(job => job.Enabled && (job.RetryAt ?? job.NextRunAt) is not null)
            .OrderBy(job => job.RetryAt ?? job.NextRunAt)
            .FirstOrDefault();
        // If no job qualifies, the agent-wide NextBackupAt is used, and no job name is shown.
        var nextAt = nearestJob is null ? status.NextBackupAt : nearestJob.RetryAt ?? nearestJob.NextRunAt;
        if (nextAt is null)
        {
            NextBackupTextBlock.Text = "زمان‌بندی نشده";
            NextBackupDetailText.Text = string.Empty;
            return;
        }
        NextBackupTextBlock.Text = nextAt.Value.ToString("yyyy-MM-dd  HH:mm");
        // The remaining time is computed against local DateTime.Now.
        var remaining = nextAt.Value - DateTime.Now;
        // Past or current times show the now text. For example, 26h30m gives 1 day and 2 hours,
        // and 3h15m gives 3 hours and 15 minutes. Under an hour shows at least one minute, so 20
        // seconds reads as 1 minute.
        var text = remaining <= TimeSpan.Zero ? "همین حالا" : remaining.TotalHours >= 24 ? $"{(int)remaining.TotalDays} روز و {remaining.Hours} ساعت دیگر" : remaining.TotalHours >= 1 ? $"{(int)remaining.TotalHours} ساعت و {remaining.Minutes} دقیقه دیگر" : $"{Math.Max(1, remaining.Minutes)} دقیقه دیگر";
        NextBackupDetailText.Text = nearestJob is null ? text : $"{nearestJob.Name}{(nearestJob.RetryAt is not null ? " (تلاش مجدد)" : string.Empty)}  ·  {text}";
    }

    private void SetLastBackupBadge(string text, string background, string foreground)
    {
        LastBackupStatusText.Text = text;
        // Both colours must be strings that ColorConverter can parse, otherwise the cast throws.
        LastBackupStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(foreground));
        LastBackupStatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(background));
    }

    private void SaveTelegramButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var chatId = ChatIdTextBox.Text.Trim();
            // An empty or whitespace chat id is rejected before _settings is touched.
            if (string.IsNullOrWhiteSpace(chatId)) { StatusTextBlock.Text = "شناسهٔ چت را وارد کنید."; return; }
            _settings.Telegram.ChatId = chatId;
            _settingsManager.Save(_settings);
            StatusTextBlock.Text = "✓ تنظیمات تلگرام ذخیره شد.";
        }
        catch (Exception ex) { StatusTextBlock.Text = "✗ خطا: " + ex.Message; }
    }

    /// <summary>
    /// The Telegram and proxy test buttons run the same test.
    /// </summary>
    private async void TestTelegramButton_Click(object sender, RoutedEventArgs e) => await TestTelegramAsync();

    private void SaveProxyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // _settings is updated first and then written as a whole. An exception from either
            // step skips the success message and shows the error instead.
            SaveProxyToSettings();
            _settingsManager.Save(_settings);
            StatusTextBlock.Text = "✓ تنظیمات پروکسی ذخیره شد.";
        }
        catch (Exception ex) { StatusTextBlock.Text = "✗ خطا: " + ex.Message; }
    }

    private async void TestProxyButton_Click(object sender, RoutedEventArgs e) => await TestTelegramAsync();

    private async Task TestTelegramAsync()
    {
        try
        {
            // Both test buttons are disabled together so neither can start a second test. The
            // finally block re-enables them on every path.
            TestTelegramButton.IsEnabled = false; TestProxyButton.IsEnabled = false;
            StatusTextBlock.Text = "در حال تست اتصال...";
            var token = GetCurrentBotToken();
            // A blank token ends the test before any proxy settings are built.
            if (string.IsNullOrWhiteSpace(token)) { StatusTextBlock.Text = "✗ ربات تلگرام در لایسنس این سیستم نیست؛ ابتدا لایسنس را فعال کنید."; return; }
            var proxy = BuildRuntimeProxySettings();
            using var service = new TelegramService(token, proxy);
            // Unlike the background probe, this test passes no timeout of its own.
            var ok = await service.TestConnectionAsync();
            StatusTextBlock.Text = ok ? "✓ اتصال پروکسی و تلگرام موفق بود." : "✗ تلگرام پاسخ معتبر نداد.";
        }
        catch (Exception ex) { StatusTextBlock.Text = "✗ اتصال ناموفق: " + ex.Message; }
        finally { TestTelegramButton.IsEnabled = true; TestProxyButton.IsEnabled = true; }
    }

    /// <summary>
    /// S3 is all or nothing. If any field is filled, or a key is stored or newly typed, the
    /// endpoint must be an absolute HTTPS URL and the bucket and both keys must be present. If
    /// everything is empty, the connection is saved as disabled, unless a job still targets S3.
    /// </summary>
    private void SaveS3Button_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var endpointUrl = S3EndpointTextBox.Text.Trim();
            var bucketName = S3BucketTextBox.Text.Trim();
            var region = S3RegionTextBox.Text.Trim();
            var accessKeyId = S3AccessKeyPasswordBox.Password;
            var secretAccessKey = S3SecretKeyPasswordBox.Password;
            var hasSavedAccessKeyBeforeSave = !string.IsNullOrWhiteSpace(_settings.S3.AccessKeyIdEncrypted);
            var hasSavedSecretKeyBeforeSave = !string.IsNullOrWhiteSpace(_settings.S3.SecretAccessKeyEncrypted);
            // A key counts as present if it is already stored encrypted, or if the box holds typed
            // text instead of the mask. For example, a stored secret with an empty, unstored
            // access key fails the both-keys check.
            var hasAccessKeyAfterSave = hasSavedAccessKeyBeforeSave || (!_s3AccessKeyMaskDisplayed && !string.IsNullOrWhiteSpace(accessKeyId));
            var hasSecretKeyAfterSave = hasSavedSecretKeyBeforeSave || (!_s3SecretKeyMaskDisplayed && !string.IsNullOrWhiteSpace(secretAccessKey));
            var hasAnyField = endpointUrl.Length > 0 || bucketName.Length > 0 || hasAccessKeyAfterSave || hasSecretKeyAfterSave;
            if (hasAnyField)
            {
                // Plain http endpoints, relative URLs and empty strings all fail this check.
                if (!Uri.TryCreate(endpointUrl, UriKind.Absolute, out var endpointUri) || endpointUri.Scheme != Uri.UriSchemeHttps) { S3StatusTextBlock.Text = "نشانی سرور S3 باید نشانی کامل با HTTPS باشد."; return; }
                if (bucketName.Length == 0 || !hasAccessKeyAfterSave || !hasSecretKeyAfterSave) { S3StatusTextBlock.Text = "باکت و هر دو کلید دسترسی را وارد کنید."; return; }
            }
            else if (_jobs.Any(job => job.SendToS3))
            {
                S3StatusTextBlock.Text = "کارهایی که S3 را به‌عنوان مقصد دارند به این اتصال نیاز دارند؛ ابتدا S3 را از آن کارها بردارید.";
                return;
            }

            _settings.S3.EndpointUrl = endpointUrl;
            _settings.S3.BucketName = bucketName;
            _settings.S3.Region = string.IsNullOrWhiteSpace(region) ? "us-east-1" : region;
            _settings.S3.KeyPrefix = S3KeyPrefixTextBox.Text.Trim();
            // Keys are encrypted through Protect only when newly typed. While the mask is shown
            // the stored ciphertext stays as it was, and clearing a box here does not remove a
            // stored key.
            if (!_s3AccessKeyMaskDisplayed && !string.IsNullOrWhiteSpace(accessKeyId)) _settings.S3.AccessKeyIdEncrypted = _settingsManager.Protect(accessKeyId);
            if (!_s3SecretKeyMaskDisplayed && !string.IsNullOrWhiteSpace(secretAccessKey)) _settings.S3.SecretAccessKeyEncrypted = _settingsManager.Protect(secretAccessKey);
            _settings.S3.Enabled = hasAnyField;
            _settingsManager.Save(_settings);
            // After saving, each stored key's box is reset to the mask, so a second save will not
            // encrypt the placeholder text.
            if (!string.IsNullOrWhiteSpace(_settings.S3.AccessKeyIdEncrypted)) { S3AccessKeyPasswordBox.Password = ExistingSecretMask; _s3AccessKeyMaskDisplayed = true; }
            if (!string.IsNullOrWhiteSpace(_settings.S3.SecretAccessKeyEncrypted)) { S3SecretKeyPasswordBox.Password = ExistingSecretMask; _s3SecretKeyMaskDisplayed = true; }
            S3StatusTextBlock.Text = hasAnyField ? "✓ اتصال S3 ذخیره شد. در صفحهٔ «کارها» برای هر کار می‌توانید S3 را به‌عنوان مقصد انتخاب کنید." : "✓ اتصال S3 خالی ذخیره شد.";
        }
        catch (Exception ex) { S3StatusTextBlock.Text = "✗ خطا: " + ex.Message; }
    }

    private void SaveGeneralButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Part size must be a whole number of megabytes from 1 to 45, and retries must be 0 to
            // 10. Non-numeric text fails TryParse and gets the same range message, and nothing is
            // written unless both values pass.
            if (!int.TryParse(MaxPartSizeTextBox.Text, out var maxPart) || maxPart < 1 || maxPart > 45)
            { GeneralStatusTextBlock.Text = "✗ حجم هر قطعه باید بین ۱ تا ۴۵ مگابایت باشد."; return; }
            if (!int.TryParse(MaxRetryCountTextBox.Text, out var retry) || retry < 0 || retry > 10)
            { GeneralStatusTextBlock.Text = "✗ تعداد تلاش مجدد باید بین ۰ تا ۱۰ باشد."; return; }
            _settings.Backup.MaxPartSizeMB = maxPart;
            _settings.Backup.MaxRetryCount = retry;
            _settings.Backup.DeleteTemporaryFiles = DeleteTemporaryFilesCheckBox.IsChecked == true;
            _settingsManager.Save(_settings);
            GeneralStatusTextBlock.Text = "✓ تنظیمات عمومی ذخیره شد.";
        }
        catch (Exception ex) { GeneralStatusTextBlock.Text = "✗ خطا: " + ex.Message; }
    }

    private void SaveBaleNotificationsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var chatId = BaleChatIdTextBox.Text.Trim();
            // A Bale token counts if LicenseBotToken returns one or an encrypted token is stored.
            var hasToken = !string.IsNullOrWhiteSpace(LicenseBotToken(true)) || !string.IsNullOrWhiteSpace(_settings.BaleNotifications.BotTokenEncrypted);
            // Notifications are enabled only with both a token and a chat id, but the chat id is
            // saved either way.
            var enabled = hasToken && !string.IsNullOrWhiteSpace(chatId);
            _settings.BaleNotifications.Enabled = enabled;
            _settings.BaleNotifications.ChatId = chatId;
            _settingsManager.Save(_settings);
            // The message distinguishes enabled, missing chat id and missing token, in that order.
            BaleNotificationSaveStatusTextBlock.Text = enabled ? "✓ گزارش بله برای همهٔ پشتیبان‌ها فعال شد." : hasToken ? "برای فعال‌شدن گزارش خودکار، شناسهٔ چت را وارد کنید." : "ربات بله در لایسنس این سیستم نیست؛ ابتدا لایسنس را فعال کنید.";
        }
        catch (Exception ex) { BaleNotificationSaveStatusTextBlock.Text = "✗ ذخیرهٔ تنظیمات اعلان بله ناموفق بود: " + ex.Message; }
    }
}
