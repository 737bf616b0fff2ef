/*
 * Drives several parts of the main window: the health banner and header status built from the
 * service's status response, two restore paths, alert and encryption settings, and the window's
 * saved size, position and zoom. UpdateHealth ranks the conditions in a fixed order and hands the
 * first match to ApplyHealth, which alone paints the banner and header. Restore through the
 * service starts an operation and then polls its status once per second. Direct restore runs
 * RestoreEngine on a worker thread while a UI timer reads a shared progress object.
 * InitializeWindowState restores size, position and zoom, and hooks the handlers that save them
 * again on close.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupAgent.Core.Models;
using BackupAgent.Services.Restore;
using Microsoft.Win32;

namespace BackupAgent.UI;

/// <summary>
/// صفحهٔ خانه: خلاصهٔ وضعیت و نوار سلامت بالا که در یک نگاه نشان می‌دهد
/// همه‌چیز سالم است یا چیزی نیاز به توجه دارد.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Checks conditions in priority order and stops at the first match: no response, a license
    /// that blocks backup, a running job, a configuration error, no enabled job, failed jobs,
    /// partial success, trial period, a license ending within 14 days, and finally the healthy
    /// state. Reordering the blocks changes which message wins; for example, a running job hides a
    /// failed one.
    /// </summary>
    private void UpdateHealth(AgentStatusResponse? status)
    {
        if (status == null)
        {
            ApplyHealth(Health.Error, "سرویس در دسترس نیست",
                "سرویس پشتیبان‌گیری Backup AI اجرا نمی‌شود یا پاسخ نمی‌دهد. از Services ویندوز وضعیت آن را بررسی کنید.",
                "سرویس در دسترس نیست");
            return;
        }

        var license = status.License;
        if (license != null && !license.AllowsBackup)
        {
            string stateLabel = license.State switch
            {
                "Expired" => "لایسنس تمام شده؛ پشتیبان‌گیری متوقف است",
                "TrialExpired" => "دورهٔ آزمایشی تمام شده؛ پشتیبان‌گیری متوقف است",
                _ => "لایسنس فعال نیست"
            };
            ApplyHealth(Health.Error, stateLabel,
                "از منوی «لایسنس» لایسنس را فعال یا تمدید کنید. بازیابی پشتیبان‌های قبلی همچنان ممکن است.",
                license.State switch { "Expired" => "لایسنس منقضی", "TrialExpired" => "آزمایشی تمام شد", _ => "بدون لایسنس" });
            // Must come after ApplyHealth, which re-enables the button for every state except
            // Busy.
            HealthBackupNowButton.IsEnabled = false;
            return;
        }

        // Only enabled jobs count toward the failed, partial and next-run figures, so a failing
        // disabled job never turns the banner to an error.
        var activeJobs = status.Jobs.Where(job => job.Enabled).ToList();
        var failedJobs = activeJobs.Where(job => job.LastStatus == "Failed").ToList();
        var partialJobs = activeJobs.Where(job => job.LastStatus == "PartialSuccess").ToList();
        // DefaultIfEmpty keeps Min from throwing when no job has a next run. The type's default
        // value then acts as a marker for "no next run", and the next line drops the text.
        var earliestNext = activeJobs.Where(job => job.NextRunAt.HasValue).Select(job => job.NextRunAt!.Value).DefaultIfEmpty(default).Min();
        string nextText = earliestNext == default ? string.Empty : $" · پشتیبان بعدی {earliestNext:MM-dd HH:mm}";
        string lastText = status.LastBackupCompletedAt.HasValue
            ? $"آخرین پشتیبان {status.LastBackupCompletedAt.Value:MM-dd HH:mm}"
            : "هنوز پشتیبانی انجام نشده";

        if (!string.IsNullOrWhiteSpace(status.RunningJobName))
        {
            string since = status.RunningSince.HasValue ? $" از {status.RunningSince.Value:HH:mm}" : string.Empty;
            ApplyHealth(Health.Busy,
                "در حال پشتیبان‌گیری: " + status.RunningJobName,
                $"شروع{since}" + (status.QueuedCount > 1 ? $" · {status.QueuedCount - 1} کار دیگر در صف" : string.Empty),
                "در حال پشتیبان‌گیری: " + status.RunningJobName);
            return;
        }

        if (status.Status == "ConfigurationError")
        {
            ApplyHealth(Health.Error, "تنظیمات سرویس مشکل دارد",
                "فایل تنظیمات خوانده نمی‌شود یا ناقص است. صفحهٔ کارها و مقصدها را بررسی و ذخیره کنید.",
                "خطای تنظیمات");
            return;
        }

        if (activeJobs.Count == 0)
        {
            ApplyHealth(Health.Warning, "هیچ کار فعالی تعریف نشده",
                "از «پشتیبان‌گیری ‹ کارها» یک کار بسازید تا پشتیبان‌گیری خودکار شروع شود." +
                (license?.State == "Trial" ? $" · دورهٔ آزمایشی رایگان: {license.DaysLeft} روز مانده." : string.Empty),
                "بدون کار فعال");
            return;
        }

        if (failedJobs.Count > 0)
        {
            // Only failed jobs that carry a retry time take part. If none do, the default marker
            // makes retryText empty.
            var retryAt = failedJobs.Where(job => job.RetryAt.HasValue).Select(job => job.RetryAt!.Value);
            var earliestRetry = retryAt.DefaultIfEmpty(default).Min();
            string retryText = earliestRetry == default ? string.Empty : $"تلاش مجدد خودکار {earliestRetry:HH:mm} · ";
            ApplyHealth(Health.Error,
                failedJobs.Count == 1 ? "آخرین پشتیبان «" + failedJobs[0].Name + "» ناموفق بود" : $"{failedJobs.Count} کار ناموفق",
                retryText + "جزئیات خطا در گزارش بله و لاگ سرویس آمده است.",
                "پشتیبان‌گیری ناموفق");
            return;
        }

        if (partialJobs.Count > 0)
        {
            ApplyHealth(Health.Warning,
                "بعضی مقصدها در «" + string.Join("، ", partialJobs.Select(job => job.Name)) + "» ناموفق بودند",
                lastText + nextText,
                "موفقیت جزئی");
            return;
        }

        if (license?.State == "Trial")
        {
            ApplyHealth(Health.Info,
                license.DaysLeft is { } d && d <= 1 ? "امروز آخرین روز دورهٔ آزمایشی است" : $"دورهٔ آزمایشی رایگان: {license.DaysLeft} روز مانده",
                lastText + nextText + " · تلگرام و بله با فعال کردن لایسنس فعال می‌شوند.",
                $"آزمایشی ({license.DaysLeft} روز)");
            return;
        }

        // Reached only when the license is not in trial. Any DaysLeft of 14 or less warns, and
        // exactly 0 gets the last-day title; for example, 5 reads as five days remaining.
        if (license is { DaysLeft: var trialDays } && trialDays.HasValue && trialDays.Value <= 14)
        {
            ApplyHealth(Health.Warning,
                trialDays.Value == 0 ? "امروز آخرین روز لایسنس است" : $"لایسنس {license.DaysLeft} روز دیگر تمام می‌شود",
                lastText + nextText + " · برای تمدید با فروشنده تماس بگیرید.",
                "لایسنس رو به پایان");
            return;
        }

        ApplyHealth(Health.Good, "همه‌چیز سالم است", lastText + nextText, "سرویس فعال");
    }

    /// <summary>
    /// The single place that sets the banner colours, icon, title, detail, Backup Now button and
    /// header dot. Any Health value without its own arm falls to the last arm.
    /// </summary>
    private void ApplyHealth(Health health, string title, string detail, string headerText)
    {
        var (icon, background, border, textColor, dot) = health switch
        {
            Health.Good => ("✓", "#ECFDF3", "#BBF7D0", "#166534", DotGreen),
            Health.Busy => ("⟳", "#EFF6FF", "#BFDBFE", "#1E40AF", "#60A5FA"),
            Health.Info => ("i", "#EFF6FF", "#BFDBFE", "#1E40AF", "#3B82F6"),
            Health.Warning => ("!", "#FFFBEB", "#FDE68A", "#92400E", DotAmber),
            Health.Error => ("✗", "#FEF2F2", "#FECACA", "#991B1B", DotRed),
            _ => ("…", "#F1F5F9", "#E2E8F0", "#334155", "#94A3B8")
        };

        HealthBanner.Background = Brush(background);
        HealthBanner.BorderBrush = Brush(border);
        HealthIconTextBlock.Text = icon;
        HealthIconTextBlock.Foreground = Brush(textColor);
        HealthTitleTextBlock.Text = title;
        HealthTitleTextBlock.Foreground = Brush(textColor);
        HealthDetailTextBlock.Text = detail;
        // Backup Now is disabled only while a backup runs. Callers that need it disabled in other
        // states must set it after this call.
        HealthBackupNowButton.IsEnabled = health != Health.Busy;

        HeaderStatusTextBlock.Text = headerText;
        HeaderStatusDot.Fill = Brush(dot);
    }

    /// <summary>
    /// Parses a colour string through WPF's ColorConverter and builds a new brush on every call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex)!);

    /// <summary>
    /// Finds the restore tab by an ordinal substring match on its header text. Renaming that header
    /// in the XAML would make this return false.
    /// </summary>
    private bool IsRestoreTabSelected()
    {
        return MainTabControl.SelectedItem is TabItem tab
               && tab.Header?.ToString()?.Contains("بازیابی", StringComparison.Ordinal) == true;
    }

    private void OnRestoreTabSelected()
    {
        // The flag is set before the load starts, so selecting the tab again while the first load
        // is running does not start a second one. Later refreshes come only from the refresh
        // button.
        if (!_runsLoadedOnce)
        {
            _runsLoadedOnce = true;
            // Not awaited. LoadRunsAsync catches its own errors, so a failed load only changes the
            // status text.
            LoadRunsAsync();
        }
    }

    private async void RefreshRunsButton_Click(object sender, RoutedEventArgs e) => await LoadRunsAsync();

    private async Task LoadRunsAsync()
    {
        try
        {
            RestoreRunStatusTextBlock.Text = "در حال دریافت سابقه از سرویس...";
            // Asks the service for at most 200 runs and wraps each one in a RunRow for the list
            // view.
            var runs = await _agentApiClient.GetRunsAsync(200);
            RunsListView.ItemsSource = runs.Select(run => new RunRow(run)).ToList();
            RestoreRunStatusTextBlock.Text = runs.Count == 0 ? "هنوز پشتیبانی ثبت نشده است." : "یک نسخه را انتخاب کنید.";
        }
        catch
        {
            RestoreRunStatusTextBlock.Text = "ارتباط با سرویس برقرار نشد.";
        }
    }

    private void RunsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = RunsListView.SelectedItem as RunRow;
        // Restore is allowed only for a selected run marked Restorable. Clearing the selection
        // disables it.
        RestoreRunButton.IsEnabled = selected?.Run.Restorable ?? false;
        if (selected != null)
        {
            // Picks one of three texts: the run's job, time and file for a restorable run, a
            // pruned notice, or a notice that nothing restorable was recorded.
            RestoreRunStatusTextBlock.Text = selected.Run.Restorable
                ? $"«{selected.JobName}» — {selected.StartedText} — {selected.Run.FileName}"
                : selected.Run.Pruned
                    ? "نسخه‌های این اجرا پاک‌سازی شده‌اند."
                    : "برای این اجرا نسخهٔ قابل بازیابی ثبت نشده است.";
        }
    }

    private void BrowseRestoreTargetButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag holds the name of the TextBox to fill, so one handler can serve
        // several browse buttons. A missing Tag or an unknown name does nothing.
        string? targetName = (sender as FrameworkElement)?.Tag as string;
        if (targetName == null || FindName(targetName) is not TextBox target) return;

        var dialog = new OpenFolderDialog { Title = "انتخاب پوشهٔ مقصد بازیابی" };
        if (dialog.ShowDialog() == true)
        {
            target.Text = dialog.FolderName;
        }
    }

    private async void RestoreRunButton_Click(object sender, RoutedEventArgs e)
    {
        if (RunsListView.SelectedItem is not RunRow selected) return;

        string target = RestoreTargetTextBox.Text.Trim();
        // Only a rooted path passes. For example, "Restore" is rejected and "D:\Restore" is
        // accepted, so the service never resolves a path against its own working folder.
        if (!System.IO.Path.IsPathRooted(target))
        {
            RestoreRunStatusTextBlock.Text = "پوشهٔ مقصد را با مسیر کامل انتخاب کنید.";
            return;
        }

        // Disabled for the whole operation so the same restore cannot be started twice. The
        // finally block decides the final state.
        RestoreRunButton.IsEnabled = false;
        try
        {
            // درخواست فوراً جواب می‌دهد؛ پیشرفت را هر ثانیه از سرویس می‌گیریم
            // تا بازیابی حجیم صفحه را قفل نکند و پیام ناموفق اشتباه ندهد.
            var (operationId, message) = await _agentApiClient.StartRestoreAsync(
                selected.Run.Id,
                target,
                string.IsNullOrEmpty(RestorePasswordBox.Password) ? null : RestorePasswordBox.Password);

            // A null operation id means the service refused the request, and its message is shown
            // as the reason.
            if (operationId == null)
            {
                RestoreRunStatusTextBlock.Text = "✗ " + message;
                return;
            }

            RestoreStatusResponse? status;
            do
            {
                // The one-second wait comes before each status request, so the first check happens
                // one second after the start.
                await Task.Delay(1000);
                status = await _agentApiClient.GetRestoreStatusAsync(operationId);
                // A null status ends polling with a not-found message, and the button state is
                // then reset by the finally block.
                if (status == null)
                {
                    RestoreRunStatusTextBlock.Text = "وضعیت بازیابی در سرویس پیدا نشد.";
                    return;
                }
                RestoreRunStatusTextBlock.Text = status.Message ?? "در حال بازیابی...";
            }
            while (status.Status == "Running");

            // Any final status other than Success is reported as a failure with the service's
            // error text.
            RestoreRunStatusTextBlock.Text = status.Status == "Success"
                ? $"✓ بازیابی کامل شد: {status.FilesRestored:N0} فایل در {target}"
                : $"✗ بازیابی ناموفق: {status.Error}";
        }
        catch (Exception ex)
        {
            RestoreRunStatusTextBlock.Text = "✗ ارتباط با سرویس برقرار نشد: " + ex.Message;
        }
        finally
        {
            // Re-reads the current selection, which may have changed while the restore was
            // running, rather than reusing the run that was restored.
            RestoreRunButton.IsEnabled = RunsListView.SelectedItem is RunRow r && r.Run != null && r.Run.Restorable;
        }
    }

    // ---------- بازیابی مستقیم روی این کامپیوتر (ورود دیسک بدون سرویس) ----------

    private void SelectRestoreFilesButton_Click(object sender, RoutedEventArgs e)
    {
        // Source for a restore run directly on this machine without the service. The dialog
        // accepts one or more existing files.
        var dialog = new OpenFileDialog
        {
            Title = "انتخاب قطعه‌ها یا فایل پشتیبان",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true) return;

        // Files and folder exclude each other. Choosing files clears the folder, and the folder
        // handler does the reverse, which decides which RestoreEngine call runs.
        _restoreInputFiles = dialog.FileNames;
        _restoreInputFolder = null;
        RestoreInputTextBlock.Text = _restoreInputFiles.Count == 1
            ? System.IO.Path.GetFileName(_restoreInputFiles[0])
            : $"{_restoreInputFiles.Count} فایل: {string.Join("، ", _restoreInputFiles.Take(4).Select(System.IO.Path.GetFileName))}{(_restoreInputFiles.Count > 4 ? " ..." : "")}";
    }

    private void SelectRestoreFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "انتخاب پوشهٔ مقصد محلی (نسخهٔ پشتیبان)"
        };
        if (dialog.ShowDialog() != true) return;

        _restoreInputFolder = dialog.FolderName;
        // An empty array rather than null, so the check in RestoreFilesButton_Click can read Count
        // safely.
        _restoreInputFiles = Array.Empty<string>();
        RestoreInputTextBlock.Text = "پوشه: " + _restoreInputFolder + " (آخرین نسخهٔ هر فایل بازیابی می‌شود)";
    }

    private async void RestoreFilesButton_Click(object sender, RoutedEventArgs e)
    {
        string target = RestoreFilesTargetTextBox.Text.Trim();
        if (!System.IO.Path.IsPathRooted(target))
        {
            RestoreFilesStatusTextBlock.Text = "پوشهٔ مقصد را با مسیر کامل انتخاب کنید.";
            return;
        }
        // Requires either a chosen folder or at least one file.
        if (_restoreInputFolder == null && _restoreInputFiles.Count == 0)
        {
            RestoreFilesStatusTextBlock.Text = "ابتدا فایل‌ها یا پوشهٔ پشتیبان را انتخاب کنید.";
            return;
        }

        string? password;
        try
        {
            // Uses the typed password first, then the stored one.
            password = ResolveRestorePassword(RestoreFilesPasswordBox);
        }
        catch
        {
            // If the stored password cannot be unprotected, falls back to the box's text, which
            // may be an empty string rather than null.
            password = RestoreFilesPasswordBox.Password;
        }

        // RestoreEngine fills this object from a worker thread. The timer below copies its Message
        // to the screen every 500 ms on the UI thread, so the engine never touches controls.
        var progress = new RestoreProgress { Message = "در حال شروع..." };
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => RestoreFilesStatusTextBlock.Text = progress.Message;

        RestoreFilesButton.IsEnabled = false;
        timer.Start();
        try
        {
            // The fields are copied into locals before Task.Run, so picking new files during the
            // restore does not change the one already running.
            string? folder = _restoreInputFolder;
            var files = _restoreInputFiles;
            // Task.Run unwraps the async lambda, so the await lasts until the restore itself
            // finishes. CancellationToken.None means the operation cannot be cancelled from here.
            await Task.Run(() => folder != null
                ? RestoreEngine.RestoreFolderAsync(folder, target, password, progress, CancellationToken.None)
                : RestoreEngine.RestoreFromFilesAsync(files, target, password, progress, CancellationToken.None));

            // The timer is stopped before the final text is written, so a late tick cannot
            // overwrite the result.
            timer.Stop();
            RestoreFilesStatusTextBlock.Text = $"✓ بازیابی کامل شد: {progress.FilesRestored:N0} فایل در {target}";
        }
        catch (Exception ex)
        {
            timer.Stop();
            RestoreFilesStatusTextBlock.Text = "✗ بازیابی ناموفق: " + ex.Message;
        }
        finally
        {
            RestoreFilesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies the alert settings from the in-memory settings into the controls. Nothing is saved
    /// here.
    /// </summary>
    private void LoadAlertsToUi()
    {
        AlertEnabledCheckBox.IsChecked = _settings.Alerts.MissedBackupAlertEnabled;
        AlertHoursTextBox.Text = _settings.Alerts.MissedBackupHours.ToString();
        AlertBaleCheckBox.IsChecked = _settings.Alerts.NotifyBale;
        AlertTelegramCheckBox.IsChecked = _settings.Alerts.NotifyTelegram;
    }

    private void SaveAlertsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Rejects non-numbers and values outside 0 to 720 inclusive before any setting is
            // changed. For example, "721" or "abc" leaves the settings untouched.
            if (!int.TryParse(AlertHoursTextBox.Text.Trim(), out int hours) || hours < 0 || hours > 720)
            {
                AlertsStatusTextBlock.Text = "آستانهٔ هشدار باید عددی بین 0 تا 720 ساعت باشد.";
                return;
            }
            _settings.Alerts.MissedBackupAlertEnabled = AlertEnabledCheckBox.IsChecked == true;
            _settings.Alerts.MissedBackupHours = hours;
            _settings.Alerts.NotifyBale = AlertBaleCheckBox.IsChecked == true;
            _settings.Alerts.NotifyTelegram = AlertTelegramCheckBox.IsChecked == true;
            // Saves the whole settings object, not just the alert section.
            _settingsManager.Save(_settings);
            AlertsStatusTextBlock.Text = "✓ تنظیمات هشدار ذخیره شد.";
        }
        catch (Exception ex)
        {
            AlertsStatusTextBlock.Text = "✗ خطا: " + ex.Message;
        }
    }

    private void LoadEncryptionToUi()
    {
        EncryptionEnabledCheckBox.IsChecked = _settings.Encryption.Enabled;
        // When a password is already stored, both boxes show ExistingSecretMask instead of the
        // real value, and the flag records that the boxes hold only the mask.
        _encryptionMaskDisplayed = !string.IsNullOrWhiteSpace(_settings.Encryption.PasswordEncrypted);
        EncryptionPasswordBox.Password = _encryptionMaskDisplayed ? ExistingSecretMask : string.Empty;
        EncryptionPasswordConfirmBox.Password = _encryptionMaskDisplayed ? ExistingSecretMask : string.Empty;
        EncryptionStatusTextBlock.Text = _encryptionMaskDisplayed
            ? "رمز ذخیره شده است؛ برای تغییر، هر دو کادر را دوباره پر کنید."
            : string.Empty;
    }

    /// <summary>
    /// The first focus clears the mask from both boxes so the user types a new password instead of
    /// editing the mask.
    /// </summary>
    private void EncryptionPasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (_encryptionMaskDisplayed)
        {
            EncryptionPasswordBox.Clear();
            EncryptionPasswordConfirmBox.Clear();
            _encryptionMaskDisplayed = false;
        }
    }

    private void SaveEncryptionButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            bool enabled = EncryptionEnabledCheckBox.IsChecked == true;
            // While the mask is showing, typed stays empty, so the mask text can never be saved as
            // a password.
            string typed =
                _encryptionMaskDisplayed ? string.Empty : EncryptionPasswordBox.Password;

            // اگر رمز جدید نوشته شده، دو بار یکسان بودن آن را بررسی کن.
            if (!_encryptionMaskDisplayed && typed.Length > 0)
            {
                // Checked only when a new password was typed: it must match the confirmation and
                // be at least 8 characters.
                if (typed != EncryptionPasswordConfirmBox.Password)
                {
                    EncryptionStatusTextBlock.Text = "رمز و تکرار آن یکسان نیستند.";
                    return;
                }
                if (typed.Length < 8)
                {
                    EncryptionStatusTextBlock.Text = "رمز باید حداقل ۸ کاراکتر باشد.";
                    return;
                }
            }

            // Enabling needs either a newly typed password or one already stored.
            bool haveSecret = typed.Length > 0 || !string.IsNullOrWhiteSpace(_settings.Encryption.PasswordEncrypted);
            if (enabled && !haveSecret)
            {
                EncryptionStatusTextBlock.Text = "برای فعال‌کردن رمزنگاری، رمز عبور را وارد کنید.";
                return;
            }

            // فقط هنگام فعال‌سازی یا عوض‌کردن رمز هشدار می‌دهیم، نه در هر ذخیرهٔ دوباره.
            bool warn = (enabled && !_settings.Encryption.Enabled) || (typed.Length > 0 && !string.IsNullOrWhiteSpace(_settings.Encryption.PasswordEncrypted));
            if (warn)
            {
                var answer = System.Windows.MessageBox.Show(
                    "آیا این رمز را جای امن دیگری یادداشت کرده‌اید؟ بدون آن پشتیبان‌های رمزنگاری‌شده قابل بازیابی نیستند.",
                    "تأیید رمزنگاری",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No);
                if (answer != System.Windows.MessageBoxResult.Yes) return;
            }

            if (typed.Length > 0)
            {
                // Only the protected form of the password is stored in the settings.
                _settings.Encryption.PasswordEncrypted = _settingsManager.Protect(typed);
            }
            // اگر رمز نوشته نشده، رمز قبلی همان‌طور می‌ماند.

            _settings.Encryption.Enabled = enabled;
            _settingsManager.Save(_settings);

            // Reloading shows the mask again for the new password, and the next statement then
            // replaces the status text it sets.
            LoadEncryptionToUi();
            EncryptionStatusTextBlock.Text = enabled
                ? "✓ رمزنگاری فعال شد؛ پشتیبان‌های بعدی رمزنگاری می‌شوند (اولین اجرا همهٔ فایل‌ها را دوباره می‌فرستد)."
                : "✓ رمزنگاری غیرفعال است.";
        }
        catch (Exception ex)
        {
            EncryptionStatusTextBlock.Text = "✗ خطا: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns the typed password if there is one, otherwise the stored password after unprotecting
    /// it, otherwise null. Unprotect errors reach the caller.
    /// </summary>
    private string? ResolveRestorePassword(System.Windows.Controls.PasswordBox box)
    {
        if (!string.IsNullOrEmpty(box.Password)) return box.Password;
        if (!string.IsNullOrWhiteSpace(_settings.Encryption.PasswordEncrypted))
            return _settingsManager.Unprotect(_settings.Encryption.PasswordEncrypted);
        return null;
    }

    private void InitializeWindowState()
    {
        var state = LoadUiState();
        var workArea = SystemParameters.WorkArea;

        // Saved bounds are used only when IsOnScreen accepts them. Width and height are then kept
        // between the window minimum and the virtual screen size.
        if (state != null && IsOnScreen(state))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = Math.Max(MinWidth, Math.Min(state.Width, SystemParameters.VirtualScreenWidth));
            Height = Math.Max(MinHeight, Math.Min(state.Height, SystemParameters.VirtualScreenHeight));
            Left = state.Left;
            Top = state.Top;
            if (state.Maximized) WindowState = WindowState.Maximized;
        }
        else
        {
            // بلندی را محدود می‌کنیم تا روی مانیتورهای بزرگ بیش از حد کشیده نشود.
            Width = Math.Max(MinWidth, Math.Min(MaxStartWidth, workArea.Width * 0.85));
            Height = Math.Max(MinHeight, Math.Min(MaxStartHeight, workArea.Height * 0.88));
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // نمای ذخیره شده؛ اگر نبود روی مانیتورهای کوچک خودکار کمی کوچک‌تر.
        SetZoom(state?.Zoom ?? (workArea.Height < 760 ? 0.9 : 1.0));

        // Subscribed here, so saving the state on close and the keyboard zoom depend on this
        // method being called.
        Closing += MainWindow_Closing;
        PreviewKeyDown += MainWindow_ZoomKeyDown;
        PreviewMouseWheel += MainWindow_ZoomMouseWheel;
    }

    private static bool IsOnScreen(UiState state)
    {
        // Treats very small saved sizes, under 200 by 150, as unusable.
        if (state.Width < 200 || state.Height < 150) return false;

        double virtualLeft = SystemParameters.VirtualScreenLeft;
        double virtualTop = SystemParameters.VirtualScreenTop;
        double virtualRight = virtualLeft + SystemParameters.VirtualScreenWidth;
        double virtualBottom = virtualTop + SystemParameters.VirtualScreenHeight;

        // At least 100 pixels of width must overlap the virtual screen, and the top edge must be
        // no more than 10 pixels above it and at least 40 pixels from its bottom. For example, on
        // a screen spanning 0 to 1920, Left 1850 fails because 1950 is not below 1920.
        return state.Left + state.Width - 100 > virtualLeft && state.Left + 100 < virtualRight
            && state.Top >= virtualTop - 10 && state.Top + 40 < virtualBottom;
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // When the window is maximized or minimized, RestoreBounds holds the normal size, so
        // reopening does not start at full screen size.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;

        SaveUiState(new UiState
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
            Maximized = WindowState == WindowState.Maximized,
            Zoom = _zoom
        });
    }

    private void SetZoom(double zoom)
    {
        // Snaps any value to the nearest entry in ZoomLevels. On a tie, the earlier entry wins
        // because OrderBy keeps the original order.
        _zoom = ZoomLevels.OrderBy(level => Math.Abs(level - zoom)).First();
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        ZoomTextBlock.Text = $"{Math.Round(_zoom * 100)}٪";
    }

    private void StepZoom(int direction)
    {
        // IndexOf needs an exact match, which holds because _zoom is only ever set from
        // ZoomLevels. Clamp keeps the first and last levels fixed.
        int index = Array.IndexOf(ZoomLevels, _zoom);
        SetZoom(ZoomLevels[Math.Clamp(index + direction, 0, ZoomLevels.Length - 1)]);
    }

    private void ZoomInButton_Click(object sender, RoutedEventArgs e) => StepZoom(1);
    private void ZoomOutButton_Click(object sender, RoutedEventArgs e) => StepZoom(-1);

    private void MainWindow_ZoomKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only shortcuts with Ctrl pressed are handled. Other keys pass through untouched.
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
            return;

        switch (e.Key)
        {
            case System.Windows.Input.Key.OemPlus:
            case System.Windows.Input.Key.Add:
                StepZoom(1);
                // Marking the key handled stops the window's children from also reacting to the
                // shortcut.
                e.Handled = true;
                break;
            case System.Windows.Input.Key.OemMinus:
            case System.Windows.Input.Key.Subtract:
                StepZoom(-1);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.D0:
            case System.Windows.Input.Key.NumPad0:
                // Ctrl+0 resets the zoom to 1.0 through SetZoom, which snaps it to the nearest
                // level.
                SetZoom(1.0);
                e.Handled = true;
                break;
        }
    }
}
