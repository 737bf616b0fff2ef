/*
 * Drives the jobs tab. A working list, _jobs, is cloned from the saved settings (or from the
 * effective jobs when none are saved), shown in JobsListBox, and edited one job at a time through
 * the editor bound to _editingJob. New and duplicated jobs sit in _unsavedJobIds until the user
 * saves them, and PersistJobs writes only jobs outside that set, so unsaved jobs appear in the
 * list but never reach disk. TryReadJobEditor validates the whole editor before writing anything
 * into the job, and the schedule preview uses ScheduleCalculator to show the coming run times. The
 * _loadingJobEditor flag mutes selection and schedule events while the code itself fills the
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BackupAgent.Core.Models;
using BackupAgent.Scheduling;
using Microsoft.Win32;

namespace BackupAgent.UI;

public partial class MainWindow
{
    // --- فهرست کارها ---
    private void LoadJobsToUi()
    {
        // Working on clones means editor changes do not touch _settings.Jobs until PersistJobs
        // copies them back. When no jobs are saved yet, the effective jobs from
        // RuntimeSettingsProvider seed the list.
        _jobs = _settings.Jobs.Count > 0
            ? CloneJobs(_settings.Jobs)
            : RuntimeSettingsProvider.GetEffectiveJobs(_settings).Select(CloneJob).ToList();
        // A reload drops every unsaved mark, since the list is rebuilt from saved data only.
        _unsavedJobIds.Clear();
        RefreshJobsList(_jobs.FirstOrDefault());
    }

    private void RefreshJobsList(BackupJobDefinition? select)
    {
        // Clearing and refilling the list raises SelectionChanged; the flag makes that handler
        // ignore these events.
        _loadingJobEditor = true;
        JobsListBox.Items.Clear();
        foreach (var job in _jobs)
        {
            JobsListBox.Items.Add(new JobListItem(job, _unsavedJobIds.Contains(job.Id)));
        }
        _loadingJobEditor = false;

        // Matches by reference, so select must be an object taken from _jobs. When it is null or
        // no longer in the list, the editor drops into its empty state. SelectedItem is set after
        // the flag is reset, so the selection handler loads the editor.
        var toSelect = JobsListBox.Items.Cast<JobListItem>().FirstOrDefault(entry => ReferenceEquals(entry.Job, select));
        if (toSelect is not null)
        {
            JobsListBox.SelectedItem = toSelect;
        }
        else
        {
            LoadJobEditor(null);
        }
    }

    private void JobsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingJobEditor)
        {
            return;
        }
        LoadJobEditor((JobsListBox.SelectedItem as JobListItem)?.Job);
    }

    private void ShowJobEmptyState(bool empty)
    {
        JobEmptyStatePanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the editor's layout space reserved while the
        // empty-state panel is shown.
        JobEditorPanel.Visibility = empty ? Visibility.Hidden : Visibility.Visible;
        JobEmptyStateHint.Text = string.Empty;
        if (!empty)
        {
            return;
        }

        // With no jobs at all the panel invites creating the first one; otherwise jobs exist but
        // none is selected.
        var firstTimeUser = _jobs.Count == 0;
        JobEmptyStateTitle.Text = firstTimeUser ? "هنوز هیچ کار پشتیبان\u200Cگیری\u200Cای نساخته\u200Cاید" : "یک کار را از فهرست انتخاب کنید";
        JobEmptyStateText.Text = firstTimeUser
            ? "هر «کار» مشخص می\u200Cکند از چه چیزی، به کدام مقصدها و در چه زمانی پشتیبان گرفته شود. برای شروع، اولین کار را بسازید."
            : "برای دیدن و ویرایش تنظیمات، روی یکی از کارهای فهرست کلیک کنید، یا کار جدیدی بسازید.";
        JobEmptyStateButton.Content = firstTimeUser ? "ساخت اولین کار" : "ساخت کار جدید";
    }

    private void LoadJobEditor(BackupJobDefinition? job)
    {
        _editingJob = job;
        JobEditorPanel.IsEnabled = job is not null;
        ShowJobEmptyState(job is null);
        JobStatusTextBlock.Text = job is null
            ? "برای شروع، یک کار اضافه کنید."
            : _unsavedJobIds.Contains(job.Id) ? "این کار هنوز ذخیره نشده است." : string.Empty;

        // A null job is replaced by a default definition so every control is reset to default
        // values, while _editingJob stays null.
        job ??= new BackupJobDefinition { Name = string.Empty };
        // Setting the controls raises change events; the flag keeps the schedule handler quiet,
        // and the finally block resets it even if a setter throws.
        _loadingJobEditor = true;
        try
        {
            JobNameTextBox.Text = job.Name;
            JobEnabledCheckBox.IsChecked = job.Enabled;

            var isSql = string.Equals(job.SourceType, "SqlServer", StringComparison.OrdinalIgnoreCase);
            JobSourceSqlRadio.IsChecked = isSql;
            JobSourceFilesRadio.IsChecked = !isSql;
            JobSourcePathTextBox.Text = job.SourcePath;
            JobVssCheckBox.IsChecked = job.UseVolumeShadowCopy;
            JobExcludeTextBox.Text = string.Join(Environment.NewLine, job.ExcludePatterns ?? new List<string>());
            SelectByTag(JobCompressionComboBox, job.CompressionLevel, "Fastest");

            // The stored connection string is never shown. When one exists, the box holds
            // ExistingSecretMask and the flag records this, so TryReadJobEditor will not protect
            // the mask text as a new value.
            _sqlConnectionMaskDisplayed = !string.IsNullOrWhiteSpace(job.SqlServer.ConnectionStringEncrypted);
            JobSqlConnectionPasswordBox.Password = _sqlConnectionMaskDisplayed ? ExistingSecretMask : string.Empty;
            JobSqlDatabasesTextBox.Text = string.Join(", ", job.SqlServer.Databases ?? new List<string>());
            JobSqlStagingTextBox.Text = job.SqlServer.StagingPath;

            JobTelegramCheckBox.IsChecked = job.SendToTelegram;
            JobLocalCheckBox.IsChecked = job.SendToLocal;
            JobS3CheckBox.IsChecked = job.SendToS3;
            JobFtpCheckBox.IsChecked = job.SendToFtp;
            // For a named job with no local path, the box shows the effective path from
            // RuntimeSettingsProvider; saving then stores that shown path in the job.
            JobLocalPathTextBox.Text = string.IsNullOrWhiteSpace(job.LocalPath) && job.Name.Length > 0
                ? RuntimeSettingsProvider.EffectiveLocalPath(_settings, job)
                : job.LocalPath;

            JobScheduleEnabledCheckBox.IsChecked = job.Schedule.Enabled;
            SelectByTag(JobScheduleModeComboBox, job.Schedule.Mode, "Daily");
            JobScheduleTimeTextBox.Text = job.Schedule.Time;
            JobIntervalHoursTextBox.Text = job.Schedule.IntervalHours.ToString();
            JobCronTextBox.Text = job.Schedule.Cron;

            JobRetentionEnabledCheckBox.IsChecked = job.Retention.Enabled;
            JobKeepDailyTextBox.Text = job.Retention.KeepDaily.ToString();
            JobKeepWeeklyTextBox.Text = job.Retention.KeepWeekly.ToString();
            JobKeepMonthlyTextBox.Text = job.Retention.KeepMonthly.ToString();
        }
        finally
        {
            _loadingJobEditor = false;
        }

        // These run after the flag is cleared, so panels and the preview reflect the values just
        // loaded.
        UpdateSourcePanels();
        UpdateLocalPanel();
        UpdateSchedulePreview();
    }

    private void AddJobButton_Click(object sender, RoutedEventArgs e)
    {
        // Example: with 2 jobs the first candidate is number 3; if that name already exists
        // (case-insensitive), 4, 5 and so on are tried until one is free.
        var number = _jobs.Count + 1;
        var name = $"کار {number}";
        while (_jobs.Any(job => string.Equals(job.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"کار {++number}";
        }

        // Telegram is preselected only when _botsAllowed is set; the schedule starts as daily at
        // 02:00.
        var job = new BackupJobDefinition
        {
            Name = name,
            SendToTelegram = _botsAllowed,
            Schedule = new JobScheduleDefinition { Enabled = true, Mode = "Daily", Time = "02:00" }
        };
        _jobs.Add(job);
        _unsavedJobIds.Add(job.Id);
        RefreshJobsList(job);
        JobStatusTextBlock.Text = _botsAllowed
            ? "کار جدید ساخته شد؛ مبدأ را انتخاب و «ذخیرهٔ کار» را بزنید."
            : "کار جدید ساخته شد؛ مبدأ و یک مقصد (محلی، S3 یا FTP) را انتخاب و «ذخیرهٔ کار» را بزنید.";
    }

    private void DuplicateJobButton_Click(object sender, RoutedEventArgs e)
    {
        if (_editingJob is null)
        {
            JobEmptyStateHint.Text = _jobs.Count == 0
                ? "کاری برای کپی وجود ندارد؛ اول یک کار بسازید."
                : "برای کپی، اول یک کار را از فهرست انتخاب کنید.";
            return;
        }

        // The clone gets a new Id, so it is tracked apart from the original in _unsavedJobIds and
        // in the saved settings.
        var copy = CloneJob(_editingJob);
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name = _editingJob.Name + " (کپی)";
        _jobs.Add(copy);
        _unsavedJobIds.Add(copy.Id);
        RefreshJobsList(copy);
        JobStatusTextBlock.Text = "کپی ساخته شد؛ پس از ویرایش «ذخیرهٔ کار» را بزنید.";
    }

    private void DeleteJobButton_Click(object sender, RoutedEventArgs e)
    {
        if (_editingJob is null)
        {
            JobEmptyStateHint.Text = _jobs.Count == 0
                ? "کاری برای حذف وجود ندارد."
                : "برای حذف، اول یک کار را از فهرست انتخاب کنید.";
            return;
        }

        // No is the default button; only an explicit Yes goes on to delete.
        if (System.Windows.MessageBox.Show(
                "کار «" + _editingJob.Name + "» حذف شود؟ فایل\u200Cهای پشتیبان قبلی آن حذف نمی\u200Cشوند.",
                "حذف کار", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The deletion is saved at once; other jobs that are still unsaved stay unsaved and
            // are not written.
            _jobs.Remove(_editingJob);
            _unsavedJobIds.Remove(_editingJob.Id);
            PersistJobs();
            RefreshJobsList(_jobs.FirstOrDefault());
            JobStatusTextBlock.Text = "✓ کار حذف شد.";
        }
        catch (Exception exception)
        {
            JobStatusTextBlock.Text = "✗ حذف ذخیره نشد: " + exception.Message;
        }
    }

    private void SaveJobButton_Click(object sender, RoutedEventArgs e)
    {
        if (_editingJob is null)
        {
            return;
        }

        try
        {
            // TryReadJobEditor writes into _editingJob only after every check passes, so a failed
            // check leaves the job unchanged.
            if (!TryReadJobEditor(_editingJob, out var error))
            {
                JobStatusTextBlock.Text = error;
                return;
            }

            // The job is unmarked before PersistJobs runs, so it is included in what gets written.
            _unsavedJobIds.Remove(_editingJob.Id);
            PersistJobs();
            RefreshJobsList(_editingJob);
            JobStatusTextBlock.Text = "✓ کار ذخیره شد. سرویس تغییرات را در کمتر از یک دقیقه اعمال می\u200cکند.";
        }
        catch (Exception exception)
        {
            JobStatusTextBlock.Text = "✗ خطا: " + exception.Message;
        }
    }

    private async void RunJobNowButton_Click(object sender, RoutedEventArgs e)
    {
        if (_editingJob is null)
        {
            return;
        }
        // Only saved jobs are queued with the service; a job still marked unsaved is refused here.
        if (_unsavedJobIds.Contains(_editingJob.Id))
        {
            JobStatusTextBlock.Text = "ابتدا کار را ذخیره کنید.";
            return;
        }

        try
        {
            var response = await _agentApiClient.QueueBackupAsync(_editingJob.Id);
            JobStatusTextBlock.Text = response?.Message ?? "درخواست ارسال شد.";
            // Refreshes the agent status shown in the window after the request.
            await RefreshAgentStatusAsync();
        }
        catch (Exception exception)
        {
            JobStatusTextBlock.Text = "✗ ارتباط با سرویس برقرار نشد: " + exception.Message;
        }
    }

    private void PersistJobs()
    {
        // کارهایی که هنوز در ویرایشگر «ذخیره» نشده‌اند روی دیسک نوشته نمی‌شوند
        _settings.Jobs = CloneJobs(_jobs.Where(job => !_unsavedJobIds.Contains(job.Id)));
        _settingsManager.Save(_settings);
    }

    private bool TryReadJobEditor(BackupJobDefinition target, out string error)
    {
        error = string.Empty;

        var name = JobNameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            error = "نام کار را وارد کنید.";
            return false;
        }
        // Names are compared trimmed and case-insensitively against every other job, unsaved ones
        // included.
        if (_jobs.Any(job => !ReferenceEquals(job, target) &&
                             string.Equals(job.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            error = "کار دیگری با همین نام وجود دارد.";
            return false;
        }

        var sourceType = JobSourceSqlRadio.IsChecked == true ? "SqlServer" : "Files";
        var sourcePath = JobSourcePathTextBox.Text.Trim();
        var sqlConnectionString = JobSqlConnectionPasswordBox.Password;
        var sqlStaging = JobSqlStagingTextBox.Text.Trim();
        if (sourceType == "Files")
        {
            // A file source must exist on this machine at save time, as either a file or a folder.
            if (sourcePath.Length == 0 || (!File.Exists(sourcePath) && !Directory.Exists(sourcePath)))
            {
                error = "فایل یا پوشهٔ مبدأ پیدا نشد.";
                return false;
            }
        }
        else
        {
            // While the mask is shown, the stored encrypted string counts as the connection;
            // otherwise the typed value must be non-blank.
            var hasConnection = _sqlConnectionMaskDisplayed
                ? !string.IsNullOrWhiteSpace(target.SqlServer.ConnectionStringEncrypted)
                : !string.IsNullOrWhiteSpace(sqlConnectionString);
            if (!hasConnection)
            {
                error = "رشتهٔ اتصال SQL Server را وارد کنید.";
                return false;
            }
            // An empty staging path is allowed, but a path that is given must be absolute.
            if (sqlStaging.Length > 0 && !Path.IsPathRooted(sqlStaging))
            {
                error = "پوشهٔ موقت SQL باید مسیر کامل باشد.";
                return false;
            }
        }

        if (JobTelegramCheckBox.IsChecked != true && JobLocalCheckBox.IsChecked != true &&
            JobS3CheckBox.IsChecked != true && JobFtpCheckBox.IsChecked != true)
        {
            error = "حداقل یک مقصد برای این کار انتخاب کنید.";
            return false;
        }

        var localPath = JobLocalPathTextBox.Text.Trim();
        if (JobLocalCheckBox.IsChecked == true)
        {
            if (localPath.Length == 0 || !Path.IsPathRooted(localPath))
            {
                error = "مسیر کامل پوشهٔ محلی یا شبکه را وارد کنید (برای شبکه مسیر UNC مثل \\\\server\\share).";
                return false;
            }
        }
        // Each checked destination requires its connection to be set up first in the global
        // settings; the job itself stores only the flag.
        if (JobTelegramCheckBox.IsChecked == true && string.IsNullOrWhiteSpace(_settings.Telegram.ChatId))
        {
            error = "برای ارسال به تلگرام، ابتدا شناسهٔ چت را در «تنظیمات › تلگرام» ذخیره کنید.";
            return false;
        }

        if (JobS3CheckBox.IsChecked == true)
        {
            if (string.IsNullOrWhiteSpace(_settings.S3.EndpointUrl) ||
                string.IsNullOrWhiteSpace(_settings.S3.BucketName) ||
                string.IsNullOrWhiteSpace(_settings.S3.AccessKeyIdEncrypted) ||
                string.IsNullOrWhiteSpace(_settings.S3.SecretAccessKeyEncrypted))
            {
                error = "برای ذخیره در S3، ابتدا اتصال را در «تنظیمات › فضای ابری S3» تنظیم کنید.";
                return false;
            }
        }

        if (JobFtpCheckBox.IsChecked == true)
        {
            if (!_settings.Ftp.IsConfigured || string.IsNullOrWhiteSpace(_settings.Ftp.PasswordEncrypted))
            {
                error = "برای ذخیره در FTP، ابتدا اتصال را در «تنظیمات › FTP» تنظیم کنید.";
                return false;
            }
        }

        // An interval that does not parse arrives as 0 from ReadScheduleFromEditor and is then
        // judged by TryValidate.
        var schedule = ReadScheduleFromEditor();
        if (!ScheduleCalculator.TryValidate(schedule, out var scheduleError))
        {
            error = "زمان\u200Cبندی نامعتبر است: " + TranslateScheduleError(scheduleError!);
            return false;
        }
        // The bounds passed to TryParseRange are 0–3650 daily, 0–520 weekly and 0–240 monthly; the
        // values are checked even when retention is off.
        if (!TryParseRange(JobKeepDailyTextBox.Text, 0, 3650, out var keepDaily) ||
            !TryParseRange(JobKeepWeeklyTextBox.Text, 0, 520, out var keepWeekly) ||
            !TryParseRange(JobKeepMonthlyTextBox.Text, 0, 240, out var keepMonthly))
        {
            error = "مقادیر نگهداری باید عدد صحیح و نامنفی باشند.";
            return false;
        }
        var keepEnabled = JobRetentionEnabledCheckBox.IsChecked == true;
        // Example: retention on with 0/0/0 is rejected, while 7/0/0 passes.
        if (keepEnabled && keepDaily + keepWeekly + keepMonthly == 0)
        {
            error = "برای نگهداری خودکار، حداقل یکی از بازه\u200cها باید بیشتر از صفر باشد.";
            return false;
        }

        // All checks have passed from here on, and the job is updated in place.
        target.Name = name;
        target.Enabled = JobEnabledCheckBox.IsChecked == true;
        target.SourceType = sourceType;
        target.SourcePath = sourcePath;
        target.UseVolumeShadowCopy = JobVssCheckBox.IsChecked == true;
        // One pattern per line; blank lines are dropped and entries are trimmed.
        target.ExcludePatterns = JobExcludeTextBox.Text
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        target.CompressionLevel = SelectedTag(JobCompressionComboBox) ?? "Fastest";

        // A newly typed connection string is protected and stored, then the box shows the mask
        // again, so a later save does not treat the mask as new input.
        if (!_sqlConnectionMaskDisplayed && !string.IsNullOrWhiteSpace(sqlConnectionString))
        {
            target.SqlServer.ConnectionStringEncrypted = _settingsManager.Protect(sqlConnectionString);
            JobSqlConnectionPasswordBox.Password = ExistingSecretMask;
            _sqlConnectionMaskDisplayed = true;
        }
        // Database names may be separated by a comma, an Arabic comma or a semicolon; "a، b;c"
        // gives three names.
        target.SqlServer.Databases = JobSqlDatabasesTextBox.Text
            .Split([',', '،', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        target.SqlServer.StagingPath = sqlStaging;

        target.SendToTelegram = JobTelegramCheckBox.IsChecked == true;
        target.SendToLocal = JobLocalCheckBox.IsChecked == true;
        target.SendToS3 = JobS3CheckBox.IsChecked == true;
        target.SendToFtp = JobFtpCheckBox.IsChecked == true;
        target.LocalPath = localPath;
        target.Schedule = schedule;
        target.Retention = new RetentionPolicyDefinition
        {
            Enabled = keepEnabled,
            KeepDaily = keepDaily,
            KeepWeekly = keepWeekly,
            KeepMonthly = keepMonthly
        };
        return true;
    }

    /// <summary>
    /// A blank time falls back to 02:00, an unparsable interval to 0 and an empty mode selection to
    /// Daily.
    /// </summary>
    private JobScheduleDefinition ReadScheduleFromEditor()
    {
        return new JobScheduleDefinition
        {
            Enabled = JobScheduleEnabledCheckBox.IsChecked == true,
            Mode = SelectedTag(JobScheduleModeComboBox) ?? "Daily",
            Time = string.IsNullOrWhiteSpace(JobScheduleTimeTextBox.Text) ? "02:00" : JobScheduleTimeTextBox.Text.Trim(),
            IntervalHours = int.TryParse(JobIntervalHoursTextBox.Text.Trim(), out var interval) ? interval : 0,
            Cron = JobCronTextBox.Text.Trim()
        };
    }

    private void JobLocalCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateLocalPanel();
    }

    private void UpdateLocalPanel()
    {
        JobLocalPanel.IsEnabled = JobLocalCheckBox.IsChecked == true;
    }

    private void BrowseJobLocalFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "انتخاب پوشهٔ پشتیبان محلی یا شبکه" };
        if (dialog.ShowDialog() == true)
        {
            JobLocalPathTextBox.Text = dialog.FolderName;
        }
    }

    private void JobSourceType_Checked(object sender, RoutedEventArgs e)
    {
        UpdateSourcePanels();
    }

    private void UpdateSourcePanels()
    {
        var isSql = JobSourceSqlRadio.IsChecked == true;
        JobFilesPanel.Visibility = isSql ? Visibility.Collapsed : Visibility.Visible;
        JobSqlPanel.Visibility = isSql ? Visibility.Visible : Visibility.Collapsed;
    }

    private void JobScheduleField_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingJobEditor)
        {
            return;
        }
        UpdateSchedulePreview();
    }

    private void UpdateSchedulePreview()
    {
        var schedule = ReadScheduleFromEditor();
        // The time box applies to Daily and Interval modes, the hours box only to Interval and the
        // cron box only to Cron.
        JobScheduleTimeTextBox.IsEnabled = schedule.Mode is "Daily" or "Interval";
        JobIntervalHoursTextBox.IsEnabled = schedule.Mode == "Interval";
        JobCronTextBox.IsEnabled = schedule.Mode == "Cron";

        if (!ScheduleCalculator.TryValidate(schedule, out var error))
        {
            JobSchedulePreviewTextBlock.Text = "⚠ " + TranslateScheduleError(error!);
            return;
        }

        // زمان واقعی بعدی با همان موتور زمان\u200Cبندی سرویس محاسبه می\u200Cشود.
        var lines = new List<string>();
        // Each occurrence becomes the cursor for the next lookup, listing up to three consecutive
        // runs; a null result ends the list early.
        var cursor = DateTime.Now;
        for (var i = 0; i < 3; i++)
        {
            var next = ScheduleCalculator.GetNextOccurrence(schedule, cursor);
            if (next is null)
            {
                break;
            }
            lines.Add(PersianDateTime(next.Value));
            cursor = next.Value;
        }
        JobSchedulePreviewTextBlock.Text = lines.Count == 0
            ? "این زمان\u200Cبندی اجرای بعدی ندارد."
            : "اجراهای بعدی: " + string.Join("،  ", lines);
    }

    private static string PersianDateTime(DateTime value)
    {
        // The date parts come from the Persian calendar, and PersianDayNames is indexed by
        // DayOfWeek, where Sunday is 0.
        var calendar = new PersianCalendar();
        return PersianDayNames[(int)value.DayOfWeek] + " "
            + ToPersianDigits($"{calendar.GetYear(value)}/{calendar.GetMonth(value):00}/{calendar.GetDayOfMonth(value):00}")
            + " ساعت " + ToPersianDigits(value.ToString("HH:mm"));
    }

    /// پیام\u200Cهای خطای زمان\u200Cبند invariant انگلیسی هستند؛ اینجا به فارسی محلی می\u200Cشوند.
    private static string TranslateScheduleError(string error)
    {
        // Messages are matched by prefix; any other message is shown unchanged.
        return error switch
        {
            _ when error.StartsWith("Time") || error.StartsWith("Start time") => "ساعت را به شکل HH:mm وارد کنید.",
            _ when error.StartsWith("Interval") => "فاصله باید بین ۱ تا ۱۶۸ ساعت باشد.",
            _ when error.StartsWith("Cron") => "عبارت Cron نامعتبر است (۵ بخش: دقیقه ساعت روز ماه روزهفته).",
            _ => error
        };
    }
}
