/*
 * Handles the job editor's source pickers and SQL database lookup, the jobs overview text, small
 * combo-box and cloning helpers, the license page, the license request form and the window's
 * two-level section/page navigation. License data from the agent service passes through
 * ShowLicense, which colours the status card, turns bot features on or off through
 * ApplyBotAvailability, retitles the request card and, once per session, jumps to the license tab
 * when backups are not allowed. Activation and SQL lookups go through _agentApiClient, and
 * requests go through _licenseRequestClient; a refused request may start a timer that keeps the
 * send button locked until _requestCooldownUntil passes. Navigation treats MainTabControl's
 * selection as the single source of truth: buttons call Navigate, tab changes call SyncNavigation,
 * and _syncingNavigation keeps the Checked events this raises from feeding back.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BackupAgent.Core.Models;

namespace BackupAgent.UI;

public partial class MainWindow : Window
{
    private void BrowseJobFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "انتخاب فایل مبدأ",
            CheckFileExists = true
        };

        // The path is written only when the user confirms the dialog, so cancelling leaves any
        // earlier source path untouched.
        if (dialog.ShowDialog() == true)
        {
            JobSourcePathTextBox.Text = dialog.FileName;
        }
    }

    private void BrowseJobFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "انتخاب پوشهٔ مبدأ"
        };

        if (dialog.ShowDialog() == true)
        {
            JobSourcePathTextBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// While the mask flag is set, the box holds only a placeholder for the stored encrypted
    /// connection string; focusing it empties the box so the user types a fresh value, and the flag
    /// is dropped so later lookups use what was typed.
    /// </summary>
    private void JobSqlConnectionPasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // ورود به حالت ویرایش پاک می‌شود تا رشتهٔ اتصال رمزگشایی‌شده هرگز در کادر نمایش داده نشود.
        if (_sqlConnectionMaskDisplayed)
        {
            JobSqlConnectionPasswordBox.Clear();
            _sqlConnectionMaskDisplayed = false;
        }
    }

    private async void FetchSqlDatabasesButton_Click(object sender, RoutedEventArgs e)
    {
        // مقدار حالت نمایش پوشانده‌شدهٔ کادر هرگز به‌عنوان اتصال ارائه نمی‌شود.
        string? connectionString;
        try
        {
            // With the mask still shown while an existing job is being edited, the stored
            // encrypted string is decrypted and used; in every other case the typed text is used,
            // even if it is empty.
            connectionString = _sqlConnectionMaskDisplayed && _editingJob is not null
                ? _settingsManager.Unprotect(_editingJob.SqlServer.ConnectionStringEncrypted)
                : JobSqlConnectionPasswordBox.Password;
        }
        catch
        {
            // Any failure to decrypt the stored value ends here and asks for it again instead of
            // sending a broken string to the service.
            JobStatusTextBlock.Text = "رشتهٔ اتصال ذخیره‌شده خوانده نشد؛ دوباره وارد کنید.";
            return;
        }

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            JobStatusTextBlock.Text = "رشتهٔ اتصال را وارد کنید.";
            return;
        }

        // The button stays disabled for the whole round trip so repeated clicks cannot start
        // overlapping requests; finally turns it back on whether the call succeeds, fails or
        // throws.
        FetchSqlDatabasesButton.IsEnabled = false;
        JobStatusTextBlock.Text = "در حال اتصال به SQL Server از طریق سرویس...";
        try
        {
            var response = await _agentApiClient.GetSqlDatabasesAsync(connectionString);
            // A null response and a response with Ok false are treated alike; with a null response
            // the message simply ends after the colon.
            if (response is null || !response.Ok)
            {
                JobStatusTextBlock.Text = "✗ اتصال ناموفق: " + response?.Error;
                return;
            }

            // The database list is filled in only when the box is empty, so a list the user
            // already entered is never overwritten by the lookup.
            if (string.IsNullOrWhiteSpace(JobSqlDatabasesTextBox.Text))
            {
                JobSqlDatabasesTextBox.Text = string.Join(", ", response.Databases);
            }

            JobStatusTextBlock.Text = response.Databases.Count == 0
                ? "✓ اتصال برقرار شد ولی پایگاه‌دادهٔ کاربری پیدا نشد."
                : $"✓ اتصال برقرار شد: {string.Join("، ", response.Databases)}";
        }
        catch (Exception ex)
        {
            JobStatusTextBlock.Text = $"✗ ارتباط با سرویس برقرار نشد: {ex.Message}";
        }
        finally
        {
            FetchSqlDatabasesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds one two-line block per job, separated by blank lines: the first line shows the name
    /// and last state, the second the next planned time.
    /// </summary>
    private void UpdateJobsOverview(AgentStatusResponse status)
    {
        if (status.Jobs.Count == 0)
        {
            JobsOverviewTextBlock.Text = "سرویس هنوز کاری ندارد.";
            return;
        }

        JobsOverviewTextBlock.Text = string.Join(
            Environment.NewLine + Environment.NewLine,
            status.Jobs.Select(job =>
            {
                // Running takes precedence over Queued, and both take precedence over the last
                // result; a status other than the three known ones is shown as the raw string, and
                // null means the job has never run.
                var last = job.Running ? "▶ در حال اجرا"
                    : job.Queued ? "… در صف"
                    : job.LastStatus switch
                    {
                        "Success" => "✓ موفق",
                        "PartialSuccess" => "⚠ موفقیت جزئی",
                        "Failed" => "✗ ناموفق",
                        null => "هنوز اجرا نشده",
                        var other => other
                    };
                // A pending retry is shown ahead of the regular schedule; for example, a job with
                // both RetryAt and NextRunAt set shows only the retry time, in month-day
                // hour:minute form.
                var next = job.RetryAt is { } retry ? $"تلاش مجدد {retry:MM-dd HH:mm}" : job.NextRunAt is { } n ? $"بعدی {n:MM-dd HH:mm}" : "بدون زمان‌بندی";
                return $"{job.Name}: {last}{Environment.NewLine}{next}";
            }));
    }

    /// <summary>
    /// Items that are not ComboBoxItem are skipped, and tags compare without regard to case; if
    /// neither the tag nor the fallback matches, SelectedItem becomes null and nothing is selected.
    /// </summary>
    private static void SelectByTag(ComboBox comboBox, string tag, string fallback)
    {
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            ?? comboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), fallback, StringComparison.OrdinalIgnoreCase));
    }

    private static string? SelectedTag(ComboBox comboBox)
    {
        return (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
    }

    /// <summary>
    /// Bounds are inclusive and the text is trimmed first: " 7 " with 1..10 gives true and 7. On a
    /// range miss the out value still holds the parsed number (for example 11), and on a parse
    /// failure it is 0, so callers must check the return value.
    /// </summary>
    private static bool TryParseRange(string text, int min, int max, out int value)
    {
        return int.TryParse(text.Trim(), out value) && value >= min && value <= max;
    }

    /// <summary>
    /// Makes a deep copy through a JSON round trip, so edits to the clone never touch the original
    /// job; only what the serializer writes and reads back is carried over.
    /// </summary>
    private static BackupJobDefinition CloneJob(BackupJobDefinition job)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(job);
        return System.Text.Json.JsonSerializer.Deserialize<BackupJobDefinition>(json)!;
    }

    private static List<BackupJobDefinition> CloneJobs(IEnumerable<BackupJobDefinition> jobs) =>
        jobs.Select(CloneJob).ToList();

    // ---- مجوز استفاده ----

    /// <summary>شناسهٔ دستگاه را می‌خواند تا برای صدور مجوز قابل استفاده باشد.</summary>
    private void InitializeLicensePage()
    {
        try
        {
            // If reading the machine id throws, the box is emptied and the error goes to the
            // activation status line rather than stopping the page from loading.
            MachineIdTextBox.Text = Core.Licensing.MachineIdentity.GetMachineId();
        }
        catch (Exception ex)
        {
            MachineIdTextBox.Text = string.Empty;
            LicenseActivateStatusTextBlock.Text = $"✗ شناسهٔ سیستم خوانده نشد: {ex.Message}";
        }
    }

    /// <summary>نمایش بسته به وضعیت مجوز: فعال، آزمایشی رو به اتمام، منقضی یا ناموجود.</summary>
    private void ShowLicense(LicenseResponse? license)
    {
        // Without a response the card gets a neutral palette and details are hidden; returning
        // here leaves the bot availability and request card as they were.
        if (license is null)
        {
            LicenseStateTextBlock.Text = "وضعیت لایسنس از سرویس دریافت نشد.";
            ApplyLicenseColors("#F1F5F9", "#E2E8F0", "#334155");
            LicenseDetailsGrid.Visibility = Visibility.Collapsed;
            return;
        }

        // A machine id reported by the service replaces the one read locally, but an empty one
        // does not wipe it.
        if (!string.IsNullOrWhiteSpace(license.MachineId))
        {
            MachineIdTextBox.Text = license.MachineId;
        }

        LicenseStateTextBlock.Text = license.Message ?? license.State ?? string.Empty;
        ApplyBotAvailability(license.BotsAllowed);
        UpdateLicenseRequestCard(license);

        // Trial always counts as nearing expiry while backups are allowed, and so does a license
        // with 14 or fewer days left; a null DaysLeft does not match the pattern. Backup allowed
        // and not nearing expiry gives the first palette, nearing expiry the second, and no backup
        // the third.
        bool nearingExpiry = license.AllowsBackup && (license.State == "Trial" || license.DaysLeft is <= 14);
        if (license.AllowsBackup && !nearingExpiry)
        {
            ApplyLicenseColors("#ECFDF3", "#BBF7D0", "#166534");
        }
        else if (nearingExpiry)
        {
            ApplyLicenseColors("#FFFBEB", "#FDE68A", "#92400E");
        }
        else
        {
            ApplyLicenseColors("#FEF2F2", "#FECACA", "#991B1B");
        }

        // Customer, expiry, plan and id are shown only for a Valid or Expired license that has a
        // non-empty id.
        bool hasDetails = !string.IsNullOrWhiteSpace(license.LicenseId)
            && license.State is "Valid" or "Expired";
        LicenseDetailsGrid.Visibility = hasDetails ? Visibility.Visible : Visibility.Collapsed;
        if (hasDetails)
        {
            LicenseCustomerTextBlock.Text = license.Customer ?? string.Empty;
            // روز پایان به تقویم شمسی؛ روز آخر هنوز فعال است (هشدار DaysLeft == 0 برای همین است).
            LicenseExpiresTextBlock.Text = license.LastValidDay is { } last
                ? $"{FormatPersianDate(last)}{(license.DaysLeft is { } daysLeft && license.AllowsBackup ? (daysLeft == 0 ? " — امروز روز آخر است" : $" — {daysLeft} روز مانده") : string.Empty)}"
                : "بدون تاریخ پایان (دائمی)";
            // Plan names are matched in lower case; an unknown plan is shown exactly as the
            // service sent it, and a null plan as empty text.
            LicensePlanTextBlock.Text = license.Plan?.ToLowerInvariant() switch
            {
                "basic" => "پایه",
                "pro" => "حرفه‌ای",
                "business" => "سازمانی",
                _ => license.Plan ?? string.Empty
            };
            LicenseIdTextBlock.Text = license.LicenseId ?? string.Empty;
        }

        // The flag makes the automatic jump to the license tab happen only once, however many
        // times the status is refreshed afterwards.
        if (!license.AllowsBackup && !_licensePromptShown)
        {
            _licensePromptShown = true;
            Navigate(LicenseTab);
        }
    }

    /// <summary>تاریخ را به تقویم شمسی و با ارقام فارسی برمی‌گرداند.</summary>
    private static string FormatPersianDate(DateTime date)
    {
        var persian = new System.Globalization.PersianCalendar();
        var raw = $"{persian.GetYear(date)}/{persian.GetMonth(date):00}/{persian.GetDayOfMonth(date):00}";
        // Each ASCII digit is shifted by its offset from '0' onto the Persian digit block starting
        // at '۰', so '1' becomes '۱'; the slashes pass through unchanged.
        return new string(raw.Select(c => c is >= '0' and <= '9' ? (char)('۰' + (c - '0')) : c).ToArray());
    }

    /// <summary>هشدار و قفل کادر تلگرام/بله وقتی لایسنس ربات ندارد — به‌جای خطای ورود بعدی.</summary>
    private void ApplyBotAvailability(bool botsAllowed)
    {
        // The value is also kept in _botsAllowed so other code can check it; the four notices are
        // visible exactly when bots are not allowed, and the job's Telegram checkbox is disabled
        // at the same time.
        _botsAllowed = botsAllowed;
        var warning = botsAllowed ? Visibility.Collapsed : Visibility.Visible;
        TelegramTrialNotice.Visibility = warning;
        BaleTrialNotice.Visibility = warning;
        AlertsTrialNotice.Visibility = warning;
        JobTelegramTrialNote.Visibility = warning;
        JobTelegramCheckBox.IsEnabled = botsAllowed;
    }

    private void GoToLicenseButton_Click(object sender, RoutedEventArgs e) => Navigate(LicenseTab);

    private void ApplyLicenseColors(string background, string border, string foreground)
    {
        LicenseStateBorder.Background = Brush(background);
        LicenseStateBorder.BorderBrush = Brush(border);
        LicenseStateTextBlock.Foreground = Brush(foreground);
    }

    /// <summary>
    /// An empty id is not copied, so the clipboard is never overwritten with empty text.
    /// </summary>
    private void CopyMachineIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(MachineIdTextBox.Text))
        {
            return;
        }

        try
        {
            // Setting the clipboard can throw when another process holds it open; the fallback
            // selects the text so the user can copy it by hand.
            Clipboard.SetText(MachineIdTextBox.Text);
            LicenseActivateStatusTextBlock.Text = "✓ شناسهٔ سیستم کپی شد.";
        }
        catch
        {
            // حافظهٔ انتقال در دسترس نبود؛ متن را کاربر با دست کپی می‌کند.
            MachineIdTextBox.Focus();
            MachineIdTextBox.SelectAll();
        }
    }

    private void BrowseLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "انتخاب فایل لایسنس",
            Filter = "فایل لایسنس (*.lic)|*.lic|همهٔ فایل‌ها (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The file's content is only loaded and trimmed into the text box; activation still
            // needs a separate click on the activate button.
            LicenseTextBox.Text = File.ReadAllText(dialog.FileName).Trim();
            LicenseActivateStatusTextBlock.Text = "فایل خوانده شد؛ «فعال‌سازی» را بزنید.";
        }
        catch (Exception ex)
        {
            LicenseActivateStatusTextBlock.Text = $"✗ فایل خوانده نشد: {ex.Message}";
        }
    }

    private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // Leading and trailing whitespace is removed before sending, so a token surrounded by
        // blank lines is still accepted.
        var token = LicenseTextBox.Text.Trim();
        if (token.Length == 0)
        {
            LicenseActivateStatusTextBlock.Text = "متن یا فایل لایسنس را وارد کنید.";
            return;
        }

        ActivateLicenseButton.IsEnabled = false;
        LicenseActivateStatusTextBlock.Text = "در حال بررسی لایسنس...";
        try
        {
            var accepted = await _agentApiClient.ActivateLicenseAsync(token);
            // Only the state "Valid" counts as success; the box is cleared and the settings are
            // reloaded from disk and pushed into the controls.
            if (accepted is { State: "Valid" })
            {
                LicenseTextBox.Clear();
                LicenseActivateStatusTextBlock.Text = $"✓ لایسنس فعال شد" +
                    (accepted.Telegram || accepted.Bale ? "؛ ربات‌ها هم آماده‌اند." : ".");
                _settings = _settingsManager.Load();
                LoadSettingsToUi();
            }
            else
            {
                // WrongMachine gets its own message asking for this machine's id; any other
                // refusal shows the service message, or a generic text when there is none.
                LicenseActivateStatusTextBlock.Text = "✗ " + (accepted?.State == "WrongMachine"
                    ? "این لایسنس برای سیستم دیگری صادر شده است. شناسهٔ همین سیستم را برای فروشنده بفرستید."
                    : accepted?.Message ?? "لایسنس پذیرفته نشد.");
            }

            // After a refusal the service is asked again for the license in force, so the card
            // shows the current state rather than the rejected token.
            var shown = accepted is { State: "Valid" } ? accepted : await _agentApiClient.GetLicenseAsync();
            ShowLicense(shown);
            await RefreshAgentStatusAsync();
        }
        catch
        {
            // Any exception from activation, the follow-up query or the status refresh lands here,
            // and the error is reported as the service being unreachable.
            LicenseActivateStatusTextBlock.Text = "✗ سرویس Backup AI در دسترس نیست؛ لایسنس را بعد از اجرای سرویس فعال کنید.";
        }
        finally
        {
            ActivateLicenseButton.IsEnabled = true;
        }
    }

    /// <summary>توکن ربات تلگرام یا بله را از فایل لایسنس معتبر همین سیستم می‌خواند.</summary>
    private static string LicenseBotToken(bool bale)
    {
        // Returns an empty string when the file is missing, when reading or validation throws, or
        // when the validation result carries no matching secret; the license is checked against
        // this machine's id and the current UTC time.
        try
        {
            if (!File.Exists(AgentPaths.LicenseFile))
            {
                return string.Empty;
            }

            var status = Core.Licensing.LicenseValidator.Validate(
                File.ReadAllText(AgentPaths.LicenseFile),
                Core.Licensing.MachineIdentity.GetMachineId(), DateTime.UtcNow);
            return (bale ? status.Secrets?.BaleBotToken : status.Secrets?.TelegramBotToken) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>دکمه و عنوان فرم برای دستگاهی که لایسنس دارد «تمدید» است، نه «درخواست».</summary>
    private void UpdateLicenseRequestCard(LicenseResponse? license)
    {
        // A Valid or Expired license turns the form into a renewal; any other state, or no license
        // at all, keeps it a new request.
        bool renewal = license?.State is "Valid" or "Expired";
        LicenseRequestTitle.Text = renewal ? "تمدید لایسنس" : "درخواست لایسنس";
        SendLicenseRequestButton.Content = renewal ? "ارسال درخواست تمدید" : "ارسال درخواست";
        if (!_requestPrefilled)
        {
            // نام سازمان از لایسنس فعلی برای تمدید کمک می‌کند.
            if (!string.IsNullOrWhiteSpace(license?.Customer))
            {
                // The flag is set as soon as a customer name is present, even if the box already
                // had text, so later status refreshes never overwrite what the user typed.
                _requestPrefilled = true;
                if (string.IsNullOrWhiteSpace(RequestCompanyTextBox.Text))
                {
                    RequestCompanyTextBox.Text = license.Customer;
                }
            }
        }
    }

    /// <summary>
    /// Sends the request form with this machine's id to the vendor's service. The service checks the
    /// fields and answers with a result that ShowRequestResult shows, including a cooldown, so the
    /// button comes back only when no cooldown has started.
    /// </summary>
    private async void SendLicenseRequestButton_Click(object sender, RoutedEventArgs e)
    {
        // Old field highlights are cleared before each attempt, so only errors from this response
        // stay visible.
        ClearRequestFieldErrors();
        SendLicenseRequestButton.IsEnabled = false;
        ShowRequestStatus("در حال ارسال درخواست...", false);
        try
        {
            // All text fields are trimmed; the plan tag may be null when nothing is selected, and
            // the machine id is sent as it appears in its box.
            var result = await _licenseRequestClient.SendAsync(
                RequestNameTextBox.Text.Trim(),
                RequestPhoneTextBox.Text.Trim(),
                RequestCompanyTextBox.Text.Trim(),
                SelectedTag(RequestPlanComboBox),
                RequestMessageTextBox.Text.Trim(),
                MachineIdTextBox.Text);
            ShowRequestResult(result);
        }
        catch (Exception ex)
        {
            ShowRequestStatus("✗ درخواست ارسال نشد: " + ex.Message, true);
        }
        finally
        {
            // ShowRequestResult may have started a cooldown; the button comes back on only when no
            // cooldown deadline lies in the future, or the timer would be overridden.
            if (_requestCooldownUntil <= DateTime.Now)
            {
                SendLicenseRequestButton.IsEnabled = true;
            }
        }
    }

    /// <summary>پیام از سرور یا پیام موفقیت و شمارهٔ پیگیری را به کاربر نشان می‌دهد.</summary>
    private void ShowRequestResult(Core.Licensing.LicenseRequestResult result)
    {
        // On success the server's message is shown, and the tracking panel appears only when an id
        // was returned.
        if (result.Ok)
        {
            ShowRequestStatus($"✓ {result.Message}", false);
            if (!string.IsNullOrWhiteSpace(result.Id))
            {
                RequestTrackingTextBox.Text = result.Id;
                RequestTrackingPanel.Visibility = Visibility.Visible;
            }
            return;
        }

        ShowRequestStatus($"✗ {result.Message}", true);
        // Only the name and phone fields can be flagged; any other field value leaves the form
        // unmarked while the message is still shown.
        var target = (result.Field switch
        {
            "name" => RequestNameTextBox,
            "phone" => RequestPhoneTextBox,
            _ => null
        });
        if (target is not null)
        {
            target.BorderBrush = Brush("#DC2626");
            target.Focus();
        }

        // حد همان روز: دکمه تا همانجا قفل می‌شود که درخواست تکراری راه نیفتد.
        if (result.RetryAfterSeconds is { } seconds and > 0)
        {
            StartRequestCooldown(seconds);
        }
    }

    private void StartRequestCooldown(int seconds)
    {
        // The deadline is stored in _requestCooldownUntil so the send handler's finally can tell
        // that a cooldown is running.
        _requestCooldownUntil = DateTime.Now.AddSeconds(seconds);
        SendLicenseRequestButton.IsEnabled = false;
        // The current status text is captured so each tick can add the countdown below it and
        // restore it exactly when the wait ends.
        var baseText = RequestStatusTextBlock.Text;
        // Any earlier timer is stopped before being replaced, so two timers never update the same
        // status line.
        _requestCooldownTimer?.Stop();
        _requestCooldownTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _requestCooldownTimer.Tick += (_, _) =>
        {
            // The remaining time is recomputed from the clock on every tick rather than counted
            // down, so late ticks cannot drift; for example, 90 seconds left is shown as 1:30
            // after ToPersianDigits.
            var left = _requestCooldownUntil - DateTime.Now;
            if (left <= TimeSpan.Zero)
            {
                // When the deadline passes the timer stops itself, re-enables the button and
                // restores the captured text.
                _requestCooldownTimer.Stop();
                SendLicenseRequestButton.IsEnabled = true;
                RequestStatusTextBlock.Text = baseText;
                return;
            }
            RequestStatusTextBlock.Text = baseText + Environment.NewLine +
                $"ارسال دوباره تا {ToPersianDigits($"{(int)left.TotalMinutes}:{left.Seconds:00}")} دیگر ممکن است.";
        };
        _requestCooldownTimer.Start();
    }

    private void ShowRequestStatus(string text, bool isError)
    {
        RequestStatusTextBlock.Text = text;
        // Errors get a fixed red brush, while normal text uses the window's TextPrimary resource
        // so it follows the theme.
        RequestStatusTextBlock.Foreground = isError ? Brush("#B91C1C") : (System.Windows.Media.Brush)FindResource("TextPrimary");
    }

    /// <summary>کادرهای نام و تلفن را از حالت خطا بیرون می‌آورد.</summary>
    private void ClearRequestFieldErrors()
    {
        // ClearValue removes the local red border so the style's own border applies again.
        RequestNameTextBox.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
        RequestPhoneTextBox.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
    }

    private void RequestField_TextChanged(object sender, TextChangedEventArgs e)
    {
        // با ویرایش کادر، نشانهٔ خطای آن پاک می‌شود.
        if (sender is TextBox box)
        {
            // Typing in a flagged box removes its red border right away, without waiting for the
            // next send.
            box.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
        }
    }

    private void OpenPlansButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // explorer.exe is started with the quoted address and asked to open it; on failure the
            // status line tells the user to open it themselves.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{PlansUrl}\"")
            { UseShellExecute = false });
        }
        catch
        {
            ShowRequestStatus("مرورگر باز نشد؛ این آدرس را باز کنید: vendor.example/products/backup-ai", true);
        }
    }

    private void BuildNavigation()
    {
        // Each section lists its pages in display order; the first page of a section is where a
        // section button leads until another page of that section has been visited.
        _sections =
        [
            new NavSection("پشتیبان‌گیری",
            [
                new NavPage("داشبورد", DashboardTab),
                new NavPage("کارها", JobsTab),
                new NavPage("پاک‌سازی", CleanupTab),
            ]),
            new NavSection("بازیابی", [new NavPage("بازیابی", RestoreTab)]),
            new NavSection("لایسنس", [new NavPage("لایسنس", LicenseTab)]),
            new NavSection("تنظیمات",
            [
                new NavPage("عمومی", GeneralTab),
                new NavPage("فضای ابری S3", S3Tab),
                new NavPage("FTP", FtpTab),
                new NavPage("رمزنگاری", EncryptionTab),
                new NavPage("هشدار", AlertsTab),
                new NavPage("تلگرام", TelegramTab),
                new NavPage("بله", BaleTab),
                new NavPage("پروکسی", ProxyTab),
            ]),
        ];

        SectionNavPanel.Children.Clear();
        foreach (var section in _sections)
        {
            var button = new RadioButton
            {
                Content = section.Title,
                GroupName = "Sections",
                Style = (Style)FindResource("SectionNavButton")
            };
            // A section button goes back to the page last shown in that section; the guard ignores
            // Checked events raised while SyncNavigation sets buttons in code.
            button.Checked += (_, _) =>
            {
                if (!_syncingNavigation)
                {
                    Navigate(_lastPageInSection.TryGetValue(section, out var page) ? page : section.Pages[0].Tab);
                }
            };
            _sectionButtons[section] = button;
            SectionNavPanel.Children.Add(button);
        }

        // SelectionChanged is a routed event that also bubbles up from selectors nested inside the
        // tabs, so only changes raised by the tab control itself trigger a sync.
        MainTabControl.SelectionChanged += (_, e) =>
        {
            if (e.Source == MainTabControl)
            {
                SyncNavigation();
            }
        };
        Navigate(DashboardTab);
    }

    private void Navigate(TabItem tab)
    {
        // Selecting an already selected tab raises no SelectionChanged, so in that case the
        // navigation bars are synced directly.
        if (MainTabControl.SelectedItem != tab)
        {
            MainTabControl.SelectedItem = tab;
        }
        else
        {
            SyncNavigation();
        }
    }

    private void SyncNavigation()
    {
        if (MainTabControl.SelectedItem is not TabItem selected)
        {
            return;
        }

        // A tab that belongs to no section leaves both navigation bars as they were.
        var section = _sections.FirstOrDefault(item => item.Pages.Any(page => page.Tab == selected));
        if (section is null)
        {
            return;
        }

        // Remembering the page per section is what lets a section button reopen the page the user
        // left.
        _lastPageInSection[section] = selected;
        _syncingNavigation = true;
        try
        {
            // While the guard is set, Checked events from these programmatic changes do not call
            // Navigate again and loop back here.
            _sectionButtons[section].IsChecked = true;
            // Page buttons are rebuilt only when the section changes; within a section only the
            // checked state is updated.
            if (_currentSection != section)
            {
                _currentSection = section;
                PageNavPanel.Children.Clear();
                foreach (var page in section.Pages)
                {
                    var button = new RadioButton
                    {
                        Content = page.Title,
                        GroupName = "Pages",
                        Tag = page.Tab,
                        Style = (Style)FindResource("PageNavButton")
                    };
                    button.Checked += (_, _) =>
                    {
                        if (!_syncingNavigation)
                        {
                            Navigate(page.Tab);
                        }
                    };
                    PageNavPanel.Children.Add(button);
                }
                // The page bar is hidden for single-page sections, where it would offer only one
                // choice.
                PageNavBar.Visibility = section.Pages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            }

            foreach (var button in PageNavPanel.Children.OfType<RadioButton>())
            {
                // Each button's Tag holds its tab, so exactly the button of the selected tab is
                // checked and all others are cleared.
                button.IsChecked = button.Tag == selected;
            }
        }
        finally
        {
            _syncingNavigation = false;
        }
    }
}
