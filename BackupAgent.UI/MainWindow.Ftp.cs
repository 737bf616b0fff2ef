/*
 * Handles the FTP settings tab of the main window. TryReadFtpForm trims and validates the host,
 * port, username, password and remote folder, and both the save and the test handlers call it
 * first and show its error text in FtpStatusTextBlock when it fails. Saving copies the validated
 * values into _settings.Ftp, stores a protected form of a newly typed password only, writes the
 * settings through _settingsManager and reloads the tab. Testing sends the unsaved form values to
 * the service through _agentApiClient instead, and reports whether the connection worked and
 * whether it was encrypted. The shared _ftpPasswordMaskDisplayed flag tells whether the password
 * box holds a placeholder for an already stored password rather than real input.
 */
using System;
using System.Linq;
using System.Windows;
using BackupAgent.Core.Models;

namespace BackupAgent.UI;

public partial class MainWindow
{
    /// <summary>
    /// Clears the placeholder on first focus so the user types a fresh password instead of editing
    /// the mask; once the flag is false, whatever is in the box is read as a new password.
    /// </summary>
    private void FtpPasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (_ftpPasswordMaskDisplayed)
        {
            FtpPasswordBox.Clear();
            _ftpPasswordMaskDisplayed = false;
        }
    }

    /// <summary>
    /// Returns false with a user-facing message in error at the first failed check, with every out
    /// value still assigned. newPassword is null when the stored encrypted password should be kept
    /// as it is.
    /// </summary>
    private bool TryReadFtpForm(
        out string host,
        out int port,
        out string username,
        out string remotePath,
        out string? newPassword,
        out string error)
    {
        host = FtpHostTextBox.Text.Trim();
        username = FtpUsernameTextBox.Text.Trim();
        remotePath = FtpRemotePathTextBox.Text.Trim();
        // رمز تازه فقط وقتی معتبر است که ماسک نمایش داده نشود و رمز خالی نباشد؛
        // وگرنه روی رمز رمزنگاری‌شدهٔ ذخیره‌شدهٔ قبلی تکیه می‌کنیم.
        newPassword = _ftpPasswordMaskDisplayed || string.IsNullOrEmpty(FtpPasswordBox.Password)
            ? null
            : FtpPasswordBox.Password;
        error = string.Empty;

        // اگر کاربر نشانی را با پیشوند ftp:// یا ftps:// وارد کرده باشد، پیشوند حذف می‌شود.
        port = 21;
        if (host.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)
            || host.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase))
        {
            var hostStart = host.IndexOf("://", StringComparison.Ordinal) + 3;
            host = host[hostStart..].TrimEnd('/');
        }

        if (host.Length == 0 || host.Contains(' ') || host.Contains('/'))
        {
            error = "نشانی سرور FTP را درست وارد کنید (مثل ftp.example.com).";
            return false;
        }
        // The port comes only from the port box; a non-number or a value outside 1..65535 is
        // rejected.
        if (!int.TryParse(FtpPortTextBox.Text.Trim(), out port) || port is < 1 or > 65535)
        {
            error = "پورت باید عددی بین 1 تا 65535 باشد (معمولاً 21).";
            return false;
        }
        if (username.Length == 0)
        {
            error = "نام کاربری FTP را وارد کنید.";
            return false;
        }
        // A blank password box passes only when an encrypted password is already stored, and
        // saving then leaves that stored value untouched.
        if (newPassword is null && string.IsNullOrWhiteSpace(_settings.Ftp.PasswordEncrypted))
        {
            error = "رمز عبور FTP را وارد کنید.";
            return false;
        }
        // An empty remote folder is read as the server root.
        if (remotePath.Length == 0)
        {
            remotePath = "/";
        }

        // Backslashes are turned into slashes before splitting, so "a\..\b" and "a/../b" are both
        // rejected. Empty segments from leading or doubled slashes are allowed.
        if (remotePath.Replace('\\', '/').Split('/').Any(part => part == "." || part == ".."))
        {
            error = "پوشهٔ روی سرور نباید «.» یا «..» داشته باشد.";
            return false;
        }

        return true;
    }

    private void SaveFtpButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!TryReadFtpForm(out var host, out var port, out var username, out var remotePath, out var newPassword, out var error))
            {
                FtpStatusTextBlock.Text = error;
                return;
            }

            _settings.Ftp.Host = host;
            _settings.Ftp.Port = port;
            _settings.Ftp.Username = username;
            _settings.Ftp.RemotePath = remotePath;
            _settings.Ftp.EncryptionMode = SelectedFtpMode();
            _settings.Ftp.AcceptAnyCertificate = FtpAcceptAnyCertificateCheckBox.IsChecked == true;
            // Only a newly typed password replaces the stored value; otherwise the previous
            // encrypted one stays.
            if (newPassword is not null)
            {
                _settings.Ftp.PasswordEncrypted = _settingsManager.Protect(newPassword);
            }

            _settingsManager.Save(_settings);
            LoadFtpToUi();
            FtpStatusTextBlock.Text = "✓ تنظیمات FTP ذخیره شد. در صفحهٔ «کارها» برای هر کار می\u200Cتوانید FTP را به\u200Cعنوان مقصد انتخاب کنید.";
        }
        catch (Exception exception)
        {
            FtpStatusTextBlock.Text = "✗ خطا: " + exception.Message;
        }
    }

    private async void TestFtpButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadFtpForm(out var host, out var port, out var username, out var remotePath, out var newPassword, out var error))
        {
            FtpStatusTextBlock.Text = error;
            return;
        }
        // The button stays disabled while the async call runs, so a second test cannot start
        // meanwhile; the finally block re-enables it even when the call throws.
        TestFtpButton.IsEnabled = false;
        FtpStatusTextBlock.Text = "در حال اتصال به سرور FTP از طریق سرویس...";
        try
        {
            // Unsaved form values are sent to the service; when no new password was typed,
            // Password goes as an empty string.
            var result = await _agentApiClient.TestFtpAsync(new
            {
                Host = host,
                Port = port,
                Username = username,
                Password = newPassword ?? string.Empty,
                RemotePath = remotePath,
                EncryptionMode = SelectedFtpMode(),
                AcceptAnyCertificate = FtpAcceptAnyCertificateCheckBox.IsChecked == true
            });

            // A null result falls into the failure branch, where result?.Error adds nothing after
            // the prefix.
            FtpStatusTextBlock.Text = result is { Ok: true }
                ? "✓ اتصال برقرار شد و نوشتن در پوشه امکان\u200Cپذیر است. اتصال " + (result.Encrypted ? "رمزنگاری\u200Cشده (TLS)" : "بدون رمزنگاری") + " است."
                : "✗ اتصال ناموفق: " + result?.Error;
        }
        catch (Exception exception)
        {
            FtpStatusTextBlock.Text = "✗ ارتباط با سرویس برقرار نشد: " + exception.Message;
        }
        finally
        {
            TestFtpButton.IsEnabled = true;
        }
    }
}
