/*
 * Drives a two-step destination cleanup and edits the proxy and S3 secrets on the main window. A
 * cleanup preview fetched from the agent API is cached in _lastCleanupPreview. The Run button acts
 * only on a cached preview whose retention days match the text box, and editing the days or a
 * failed preview clears it. Proxy values are either written to settings with the password
 * encrypted, or turned into runtime ProxySettings with a plaintext password. Password boxes show a
 * mask for stored secrets, and a per-box flag records whether the box holds that mask or
 * user-typed text.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using BackupAgent.Core.Models;

namespace BackupAgent.UI;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Clearing the cache here stops Run from deleting by counts that were worked out for a
    /// different retention period.
    /// </summary>
    private void CleanupRetentionDaysTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _lastCleanupPreview = null;
        RunCleanupButton.IsEnabled = false;
        ShowCleanupMessage("مدت نگهداری تغییر کرد؛ پیش‌نمایش را دوباره اجرا کنید.");
    }

    private async void PreviewCleanupButton_Click(object sender, RoutedEventArgs e)
    {
        // Only whole numbers from 1 to 3650 after trimming pass. For example, "0", "abc" or "4000"
        // return here and leave the cached preview and the buttons as they were.
        if (!int.TryParse(CleanupRetentionDaysTextBox.Text.Trim(), out var retentionDays) || retentionDays is < 1 or > 3650)
        {
            CleanupStatusTextBlock.Text = "مدت نگهداری را بین ۱ تا ۳۶۵۰ روز وارد کنید.";
            return;
        }

        // Both buttons stay disabled during the await so requests cannot overlap. Preview is
        // re-enabled in finally, and Run only when the preview found something.
        PreviewCleanupButton.IsEnabled = false;
        RunCleanupButton.IsEnabled = false;
        CleanupStatusTextBlock.Text = "در حال بررسی سابقهٔ مقصدها...";
        try
        {
            var preview = await _agentApiClient.PreviewCleanupAsync(retentionDays);
            // A null response is turned into an exception so it takes the same catch path as a
            // failed call.
            if (preview is null) throw new InvalidOperationException();
            _lastCleanupPreview = preview;
            // Local and S3/FTP figures are summed for the total row. For example, 3 local plus 2
            // remote files shows 5.
            var fileCount = preview.LocalFileCount + preview.S3ObjectCount;
            var byteCount = preview.LocalBytes + preview.S3Bytes;
            ShowCleanupTable(
                "قابل حذف",
                "حجم قابل آزادسازی",
                [
                    new CleanupRow("محلی / شبکه", preview.LocalFileCount, preview.LocalBytes),
                    new CleanupRow("S3 و FTP", preview.S3ObjectCount, preview.S3Bytes),
                    new CleanupRow("مجموع", fileCount, byteCount, isTotal: true)
                ],
                [
                    $"آخرین نسخهٔ هر مقصد همیشه نگه داشته می‌شود ({PersianNumber(preview.ProtectedLatestCount)} مورد).",
                    $"فایل‌هایی از S3 یا FTP که مقصدشان در سابقه مشخص نیست حذف نمی‌شوند ({PersianNumber(preview.UnverifiedS3ObjectCount)} مورد)."
                ]);
            CleanupStatusTextBlock.Text = fileCount == 0
                ? "موردی برای پاک‌سازی پیدا نشد. آخرین نسخه و موارد خارج از سابقهٔ امن حذف نمی‌شوند."
                : "این فقط پیش‌نمایش است؛ تا تأیید شما چیزی حذف نمی‌شود.";
            // A preview with zero deletable files leaves Run disabled, so there is nothing to
            // confirm.
            RunCleanupButton.IsEnabled = fileCount > 0;
        }
        catch
        {
            // After a failure no cached preview remains, so Run cannot use stale counts.
            _lastCleanupPreview = null;
            ShowCleanupMessage("پیش‌نمایش در دسترس نیست.");
            CleanupStatusTextBlock.Text = "ارتباط با سرویس برقرار نشد یا بررسی مقصدها ناموفق بود.";
        }
        finally
        {
            PreviewCleanupButton.IsEnabled = true;
        }
    }

    private async void RunCleanupButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-checks that the current text parses and equals the RetentionDays stored with the
        // preview. Any mismatch forces a new preview before anything is deleted.
        if (!int.TryParse(CleanupRetentionDaysTextBox.Text.Trim(), out var retentionDays) ||
            _lastCleanupPreview is null ||
            _lastCleanupPreview.RetentionDays != retentionDays)
        {
            RunCleanupButton.IsEnabled = false;
            CleanupStatusTextBlock.Text = "ابتدا برای مدت نگهداری فعلی پیش‌نمایش بگیرید.";
            return;
        }

        var fileCount = _lastCleanupPreview.LocalFileCount + _lastCleanupPreview.S3ObjectCount;
        var byteCount = _lastCleanupPreview.LocalBytes + _lastCleanupPreview.S3Bytes;
        // The dialog defaults to No and uses right-to-left reading. Any answer other than Yes
        // returns with the cache and buttons unchanged.
        if (MessageBox.Show(
                $"{PersianNumber(fileCount)} فایل قدیمی با حجم تقریبی {PersianSize(byteCount)} از مقصدها حذف شوند؟{Environment.NewLine}آخرین نسخهٔ ثبت‌شدهٔ هر مقصد حفظ می‌شود.",
                "تأیید پاک‌سازی",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No,
                System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        PreviewCleanupButton.IsEnabled = false;
        RunCleanupButton.IsEnabled = false;
        CleanupStatusTextBlock.Text = "در حال پاک‌سازی مقصدها...";
        try
        {
            var result = await _agentApiClient.RunCleanupAsync(retentionDays);
            if (result is null) throw new InvalidOperationException();
            // The cache is dropped once a result arrives, because the earlier counts no longer
            // describe the destinations.
            _lastCleanupPreview = null;
            var totalDeleted = result.LocalDeletedCount + result.S3DeletedCount;
            var totalBytes = result.LocalBytesFreed + result.S3BytesFreed;
            ShowCleanupTable(
                "حذف‌شده",
                "فضای آزادشده",
                [
                    new CleanupRow("محلی / شبکه", result.LocalDeletedCount, result.LocalBytesFreed),
                    new CleanupRow("S3 و FTP", result.S3DeletedCount, result.S3BytesFreed),
                    new CleanupRow("مجموع", totalDeleted, totalBytes, isTotal: true)
                ],
                []);
            // Failed local and remote deletions are summed, and a note is appended only when some
            // failed. A separate note is added when HistoryUpdated is false.
            var failed = result.LocalFailedCount + result.S3FailedCount;
            CleanupStatusTextBlock.Text = "پاک‌سازی تمام شد." +
                                          (failed > 0
                                              ? $" {PersianNumber(failed)} فایل حذف نشد؛ دوباره پیش‌نمایش بگیرید."
                                              : string.Empty) +
                                          (!result.HistoryUpdated
                                              ? " سابقهٔ پاک‌سازی به‌روزرسانی نشد."
                                              : string.Empty);
        }
        catch
        {
            // The cached preview is not cleared here, but finally disables Run, so the user must
            // run Preview again to continue.
            CleanupStatusTextBlock.Text = "پاک‌سازی کامل نشد؛ پیش‌نمایش را دوباره اجرا کنید و وضعیت سرویس را بررسی کنید.";
        }
        finally
        {
            PreviewCleanupButton.IsEnabled = true;
            RunCleanupButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Prefers the token from LicenseBotToken(false) and falls back to decrypting the stored
    /// Telegram token. It returns an empty string when neither exists.
    /// </summary>
    private string GetCurrentBotToken()
    {
        var licenseToken = LicenseBotToken(false);
        if (!string.IsNullOrWhiteSpace(licenseToken)) return licenseToken;
        return string.IsNullOrWhiteSpace(_settings.Telegram.BotTokenEncrypted)
            ? string.Empty
            : _settingsManager.Unprotect(_settings.Telegram.BotTokenEncrypted);
    }

    private void SaveProxyToSettings()
    {
        // An unparseable port is stored as 0, and the type falls back to "None" when no item is
        // selected or the item has no Tag.
        if (!int.TryParse(ProxyPortTextBox.Text, out var port)) port = 0;
        var type = ProxyTypeComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem typeItem
            ? typeItem.Tag?.ToString() ?? "None"
            : "None";

        _settings.Proxy.Enabled = ProxyEnabledCheckBox.IsChecked == true;
        _settings.Proxy.Type = type;
        _settings.Proxy.Host = ProxyHostTextBox.Text.Trim();
        _settings.Proxy.Port = port;
        _settings.Proxy.Username = ProxyUsernameTextBox.Text.Trim();
        // The password is re-encrypted only when the box holds typed text. While the mask is
        // shown, or the box is blank, the existing encrypted value is kept, so the mask itself is
        // never saved.
        if (!_proxyPasswordMaskDisplayed && !string.IsNullOrWhiteSpace(ProxyPasswordBox.Password))
            _settings.Proxy.PasswordEncrypted = _settingsManager.Protect(ProxyPasswordBox.Password);
    }

    /// <summary>
    /// Reads the same controls as SaveProxyToSettings, but parses the type into ProxyType and
    /// returns a plaintext password for immediate use without changing settings.
    /// </summary>
    private ProxySettings BuildRuntimeProxySettings()
    {
        if (!int.TryParse(ProxyPortTextBox.Text, out var port)) port = 0;
        var typeText = ProxyTypeComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
            ? item.Tag?.ToString() ?? "None"
            : "None";
        Enum.TryParse<ProxyType>(typeText, true, out var type);
        string? password = null;
        // A password is resolved only when the proxy is checked and the type is not None. Typed
        // text wins, and otherwise the stored encrypted password is decrypted.
        var enabled = ProxyEnabledCheckBox.IsChecked == true && type != ProxyType.None;
        if (enabled && !_proxyPasswordMaskDisplayed && !string.IsNullOrWhiteSpace(ProxyPasswordBox.Password))
            password = ProxyPasswordBox.Password;
        if (enabled && password is null && !string.IsNullOrWhiteSpace(_settings.Proxy.PasswordEncrypted))
            password = _settingsManager.Unprotect(_settings.Proxy.PasswordEncrypted);

        // Enabled mirrors only the checkbox, even when the type is None. A blank username becomes
        // null rather than an empty string.
        return new ProxySettings
        {
            Enabled = ProxyEnabledCheckBox.IsChecked == true,
            Type = type,
            Host = ProxyHostTextBox.Text.Trim(),
            Port = port,
            Username = string.IsNullOrWhiteSpace(ProxyUsernameTextBox.Text)
                ? null
                : ProxyUsernameTextBox.Text.Trim(),
            Password = password
        };
    }

    /// <summary>
    /// Uses 1024-based thresholds with up to two decimals. For example, 1536 gives "1.5 KB",
    /// 1073741824 gives "1 GB", and 5 gives "5 B".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024.0 * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
        if (bytes >= 1024.0 * 1024) return $"{bytes / (1024.0 * 1024):0.##} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:0.##} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Focusing a masked box clears the mask so the user types a fresh value. From then on the flag
    /// is false and the contents count as real input.
    /// </summary>
    private void ProxyPasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (_proxyPasswordMaskDisplayed)
        {
            ProxyPasswordBox.Clear();
            _proxyPasswordMaskDisplayed = false;
        }
    }

    /// <summary>
    /// Leaving the box empty restores the mask when a stored secret exists, so saving treats the
    /// secret as unchanged.
    /// </summary>
    private void ProxyPasswordBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(ProxyPasswordBox.Password) && !string.IsNullOrWhiteSpace(_settings.Proxy.PasswordEncrypted))
        {
            ProxyPasswordBox.Password = ExistingSecretMask;
            _proxyPasswordMaskDisplayed = true;
        }
    }

    /// <summary>
    /// Same mask handling as the proxy password, applied to the S3 access key box and its own flag.
    /// </summary>
    private void S3AccessKeyPasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (_s3AccessKeyMaskDisplayed)
        {
            S3AccessKeyPasswordBox.Clear();
            _s3AccessKeyMaskDisplayed = false;
        }
    }

    private void S3AccessKeyPasswordBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // The mask is restored only when an encrypted access key is already stored. Otherwise the
        // box stays empty.
        if (string.IsNullOrEmpty(S3AccessKeyPasswordBox.Password) && !string.IsNullOrWhiteSpace(_settings.S3.AccessKeyIdEncrypted))
        {
            S3AccessKeyPasswordBox.Password = ExistingSecretMask;
            _s3AccessKeyMaskDisplayed = true;
        }
    }

    private void S3SecretKeyPasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Same mask handling, for the S3 secret key box.
        if (_s3SecretKeyMaskDisplayed)
        {
            S3SecretKeyPasswordBox.Clear();
            _s3SecretKeyMaskDisplayed = false;
        }
    }

    private void S3SecretKeyPasswordBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // The mask is restored only when an encrypted secret access key is stored, so saving keeps
        // that value.
        if (string.IsNullOrEmpty(S3SecretKeyPasswordBox.Password) && !string.IsNullOrWhiteSpace(_settings.S3.SecretAccessKeyEncrypted))
        {
            S3SecretKeyPasswordBox.Password = ExistingSecretMask;
            _s3SecretKeyMaskDisplayed = true;
        }
    }
}
