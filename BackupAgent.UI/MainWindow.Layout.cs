/*
 * Builds the main window entirely in code. The root grid has a navigation column spanning all
 * three rows, a header row with zoom buttons and a status indicator, a page-navigation bar and the
 * main tab control. Every control is a field, so handlers in other parts of this partial class can
 * read and update it. InitializeComponent creates the tree, attaches the handlers and assigns
 * Content last. Stack, Row, AddChildren, AddGridRows and Place compose the panels, and AddTab
 * wraps most sections in a vertical ScrollViewer before adding them to the tab control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BackupAgent;
using BackupAgent.Core.Models;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace BackupAgent.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sunday comes first, which matches the order of the DayOfWeek enum, so index 0 lines up with
    /// DayOfWeek.Sunday. The third name contains a zero-width non-joiner (U+200C), as Persian
    /// spelling uses.
    /// </summary>
    private static readonly string[] PersianDayNames =
    {
        "یکشنبه",
        "دوشنبه",
        "سه\u200Cشنبه",
        "چهارشنبه",
        "پنجشنبه",
        "جمعه",
        "شنبه"
    };

    /// <summary>
    /// Seven ascending scale factors from 0.8 to 1.25, with 1.0 at index 3.
    /// </summary>
    private static readonly double[] ZoomLevels = { 0.8, 0.85, 0.9, 1.0, 1.1, 1.15, 1.25 };

    private static readonly string UiStateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BackupAI",
        "ui-state.json");

    /// <summary>
    /// Its LayoutTransform is ZoomTransform, so zooming rescales the layout itself and the content
    /// reflows to fit the window.
    /// </summary>
    internal Grid RootGrid = new();
    /// <summary>
    /// Starts unscaled, at 1.0 on both axes, so the window opens at 100% until something changes
    /// ScaleX and ScaleY.
    /// </summary>
    internal ScaleTransform ZoomTransform = new(1.0, 1.0);
    internal StackPanel SectionNavPanel = new();
    internal TextBlock ZoomTextBlock = new() { VerticalAlignment = VerticalAlignment.Center };
    internal Border HeaderStatusBorder = new();
    internal Ellipse HeaderStatusDot = new() { Width = 8, Height = 8 };
    internal TextBlock HeaderStatusTextBlock = new();
    internal Border PageNavBar = new();
    internal StackPanel PageNavPanel = new() { Orientation = Orientation.Horizontal };
    internal TabControl MainTabControl = new();

    /// <summary>
    /// Field initializers set only captions, sizes and wrapping. They run before any constructor
    /// body, so every field already exists when InitializeComponent places it and attaches its
    /// handlers.
    /// </summary>
    internal TabItem DashboardTab = new() { Header = "داشبورد" };
    internal TextBlock AgentStatusTextBlock = new();
    internal Border HealthBanner = new();
    internal TextBlock HealthIconTextBlock = new();
    internal TextBlock HealthTitleTextBlock = new();
    internal TextBlock HealthDetailTextBlock = new() { TextWrapping = TextWrapping.Wrap };
    internal Button HealthBackupNowButton = new() { Content = "پشتیبان\u200Cگیری" };
    internal Border LastBackupStatusBadge = new();
    internal TextBlock LastBackupStatusText = new();
    internal TextBlock LastBackupTimeText = new();
    internal TextBlock LastBackupJobText = new();
    internal TextBlock LastBackupFileText = new();
    internal TextBlock LastBackupSizeText = new();
    internal TextBlock StatusTextBlock = new() { TextWrapping = TextWrapping.Wrap };
    internal TextBlock NextBackupTextBlock = new();
    internal TextBlock NextBackupDetailText = new();
    internal Border LastOpBadge = new();
    internal TextBlock LastOpBadgeText = new();
    internal TextBlock LastOpSubtitle = new();
    internal TextBlock LastOpStateText = new();
    internal TextBlock LastOpDestinationsText = new();
    internal TextBlock LastOpMessageText = new() { TextWrapping = TextWrapping.Wrap };
    internal TextBlock TelegramTileText = new();
    internal Ellipse TelegramTileDot = new() { Width = 10, Height = 10 };
    internal TextBlock BaleTileText = new();
    internal Ellipse BaleTileDot = new() { Width = 10, Height = 10 };
    internal TextBlock SchedulerTileText = new();
    internal Ellipse SchedulerTileDot = new() { Width = 10, Height = 10 };
    internal TextBlock ApiTileText = new();
    internal Ellipse ApiTileDot = new() { Width = 10, Height = 10 };

    internal TabItem JobsTab = new() { Header = "کارها" };
    internal ListBox JobsListBox = new();
    internal TextBlock JobsOverviewTextBlock = new();
    internal Border JobEditorPanel = new();
    internal TextBox JobNameTextBox = new();
    internal CheckBox JobEnabledCheckBox = new() { Content = "فعال" };
    internal TabControl JobEditorTabs = new();
    internal RadioButton JobSourceFilesRadio = new() { Content = "فایل" };
    internal RadioButton JobSourceSqlRadio = new() { Content = "SQL" };
    internal ComboBox JobCompressionComboBox = new();
    internal StackPanel JobFilesPanel = new();
    internal TextBox JobSourcePathTextBox = new();
    internal CheckBox JobVssCheckBox = new() { Content = "VSS" };
    internal TextBox JobExcludeTextBox = new();
    internal StackPanel JobSqlPanel = new();
    /// <summary>
    /// The SQL connection source is entered in a PasswordBox, so its text is masked and is read
    /// through the Password property, not Text.
    /// </summary>
    internal PasswordBox JobSqlConnectionPasswordBox = new();
    internal TextBox JobSqlDatabasesTextBox = new();
    internal Button FetchSqlDatabasesButton = new() { Content = "دریافت" };
    internal TextBox JobSqlStagingTextBox = new();
    internal CheckBox JobTelegramCheckBox = new() { Content = "تلگرام" };
    internal TextBlock JobTelegramTrialNote = new() { TextWrapping = TextWrapping.Wrap };
    internal CheckBox JobLocalCheckBox = new() { Content = "محلی" };
    internal StackPanel JobLocalPanel = new();
    internal TextBox JobLocalPathTextBox = new();
    internal CheckBox JobS3CheckBox = new() { Content = "S3" };
    internal CheckBox JobFtpCheckBox = new() { Content = "FTP" };
    internal CheckBox JobScheduleEnabledCheckBox = new() { Content = "زمان\u200Cبندی" };
    internal ComboBox JobScheduleModeComboBox = new();
    internal TextBox JobScheduleTimeTextBox = new();
    internal TextBox JobIntervalHoursTextBox = new();
    internal TextBox JobCronTextBox = new();
    internal TextBlock JobSchedulePreviewTextBlock = new();
    internal CheckBox JobRetentionEnabledCheckBox = new() { Content = "نگهداری" };
    internal TextBox JobKeepDailyTextBox = new();
    internal TextBox JobKeepWeeklyTextBox = new();
    internal TextBox JobKeepMonthlyTextBox = new();
    internal TextBlock JobStatusTextBlock = new();
    internal Border JobEmptyStatePanel = new();
    internal TextBlock JobEmptyStateTitle = new();
    internal TextBlock JobEmptyStateText = new() { TextWrapping = TextWrapping.Wrap };
    internal Button JobEmptyStateButton = new() { Content = "افزودن" };
    internal TextBlock JobEmptyStateHint = new();

    internal TabItem GeneralTab = new() { Header = "عمومی" };
    internal TextBox MaxPartSizeTextBox = new();
    internal TextBox MaxRetryCountTextBox = new();
    internal CheckBox DeleteTemporaryFilesCheckBox = new() { Content = "حذف فایل\u200Cهای موقت" };
    internal TextBlock GeneralStatusTextBlock = new();

    internal TabItem S3Tab = new() { Header = "فضای ابری S3" };
    internal TextBox S3EndpointTextBox = new();
    internal TextBox S3BucketTextBox = new();
    internal TextBox S3RegionTextBox = new();
    internal TextBox S3KeyPrefixTextBox = new();
    internal PasswordBox S3AccessKeyPasswordBox = new();
    internal PasswordBox S3SecretKeyPasswordBox = new();
    internal Button SaveS3Button = new() { Content = "ذخیره" };
    internal TextBlock S3StatusTextBlock = new() { TextWrapping = TextWrapping.Wrap };

    internal TabItem FtpTab = new() { Header = "FTP" };
    internal TextBox FtpHostTextBox = new();
    internal TextBox FtpPortTextBox = new();
    internal TextBox FtpUsernameTextBox = new();
    internal PasswordBox FtpPasswordBox = new();
    internal TextBox FtpRemotePathTextBox = new();
    internal RadioButton FtpModeAutoRadio = new() { Content = "خودکار" };
    internal RadioButton FtpModeExplicitRadio = new() { Content = "Explicit TLS" };
    internal RadioButton FtpModeNoneRadio = new() { Content = "بدون رمزنگاری" };
    internal Border FtpPlainWarning = new();
    internal CheckBox FtpAcceptAnyCertificateCheckBox = new() { Content = "پذیرش هر گواهی" };
    internal Button TestFtpButton = new() { Content = "تست" };
    internal TextBlock FtpStatusTextBlock = new();

    internal TabItem CleanupTab = new() { Header = "پاک‌سازی" };
    internal TextBox CleanupRetentionDaysTextBox = new();
    internal Button PreviewCleanupButton = new() { Content = "پیش\u200Cنمایش" };
    internal Button RunCleanupButton = new() { Content = "پاکسازی" };
    internal TextBlock CleanupSummaryTextBlock = new();
    internal Grid CleanupSummaryGrid = new();
    internal TextBlock CleanupStatusTextBlock = new();

    internal TabItem RestoreTab = new() { Header = "بازیابی" };
    internal TabControl RestoreTabs = new();
    /// <summary>
    /// The list sits in a StackPanel inside a ScrollViewer, which gives it unlimited height. The
    /// 320 cap makes it scroll internally instead of growing with the run history.
    /// </summary>
    internal ListView RunsListView = new() { MaxHeight = 320 };
    internal TextBox RestoreTargetTextBox = new();
    internal PasswordBox RestorePasswordBox = new();
    internal TextBlock RestoreRunStatusTextBlock = new();
    internal Button RestoreRunButton = new() { Content = "بازیابی" };
    internal TextBlock RestoreInputTextBlock = new() { TextWrapping = TextWrapping.Wrap };
    internal TextBox RestoreFilesTargetTextBox = new();
    internal PasswordBox RestoreFilesPasswordBox = new();
    internal TextBlock RestoreFilesStatusTextBlock = new() { TextWrapping = TextWrapping.Wrap };
    internal Button RestoreFilesButton = new() { Content = "بازیابی" };

    internal TabItem LicenseTab = new() { Header = "لایسنس" };
    internal Border LicenseStateBorder = new();
    internal TextBlock LicenseStateTextBlock = new();
    internal Grid LicenseDetailsGrid = new();
    internal TextBlock LicenseCustomerTextBlock = new();
    internal TextBlock LicenseExpiresTextBlock = new();
    internal TextBlock LicensePlanTextBlock = new();
    internal TextBlock LicenseIdTextBlock = new();
    internal TextBlock LicenseRequestTitle = new();
    internal TextBox RequestNameTextBox = new();
    internal TextBox RequestPhoneTextBox = new();
    internal TextBox RequestCompanyTextBox = new();
    internal ComboBox RequestPlanComboBox = new();
    internal TextBox RequestMessageTextBox = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    internal TextBlock RequestStatusTextBlock = new();
    internal Button SendLicenseRequestButton = new() { Content = "ارسال" };
    internal Grid RequestTrackingPanel = new();
    internal TextBox RequestTrackingTextBox = new() { IsReadOnly = true };
    internal TextBox MachineIdTextBox = new() { IsReadOnly = true };
    internal TextBox LicenseTextBox = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    internal TextBlock LicenseActivateStatusTextBlock = new() { TextWrapping = TextWrapping.Wrap };
    internal Button ActivateLicenseButton = new() { Content = "فعال\u200Cسازی" };

    internal TabItem EncryptionTab = new() { Header = "رمزنگاری" };
    internal CheckBox EncryptionEnabledCheckBox = new() { Content = "رمزنگاری" };
    internal PasswordBox EncryptionPasswordBox = new();
    internal PasswordBox EncryptionPasswordConfirmBox = new();
    internal TextBlock EncryptionStatusTextBlock = new();

    internal TabItem AlertsTab = new() { Header = "هشدار" };
    internal Border AlertsTrialNotice = new();
    internal CheckBox AlertEnabledCheckBox = new() { Content = "هشدار" };
    internal TextBox AlertHoursTextBox = new();
    internal CheckBox AlertBaleCheckBox = new() { Content = "بله" };
    internal CheckBox AlertTelegramCheckBox = new() { Content = "تلگرام" };
    internal TextBlock AlertsStatusTextBlock = new();

    internal TabItem BaleTab = new() { Header = "بله" };
    internal Border BaleTrialNotice = new();
    internal TextBox BaleChatIdTextBox = new();
    internal TextBlock BaleNotificationSaveStatusTextBlock = new();

    internal TabItem TelegramTab = new() { Header = "تلگرام" };
    internal Border TelegramTrialNotice = new();
    internal TextBox ChatIdTextBox = new();
    internal Button SaveTelegramButton = new() { Content = "ذخیره" };
    internal Button TestTelegramButton = new() { Content = "تست" };

    internal TabItem ProxyTab = new() { Header = "پروکسی" };
    internal Ellipse ProxyStatusLamp = new() { Width = 10, Height = 10 };
    internal TextBlock ProxyStatusTextBlock = new();
    internal CheckBox ProxyEnabledCheckBox = new() { Content = "پروکسی" };
    internal ComboBox ProxyTypeComboBox = new();
    internal TextBox ProxyHostTextBox = new();
    internal TextBox ProxyPortTextBox = new();
    internal TextBox ProxyUsernameTextBox = new();
    internal PasswordBox ProxyPasswordBox = new();
    internal Button SaveProxyButton = new() { Content = "ذخیره" };
    internal Button TestProxyButton = new() { Content = "تست" };

    /// <summary>
    /// Each element gets exactly one parent; a WPF element added to a second panel throws.
    /// JobEditorPanel and JobEmptyStatePanel both go in cell (0,1) of the jobs grid, so they
    /// overlap in the same space. The Jobs and Restore tabs are added directly rather than through
    /// AddTab, so they have no outer ScrollViewer. The run list's last column binds the nested path
    /// Run.FileName, while the other columns bind properties of the row itself. The name scope must
    /// exist before RegisterName, and Content is assigned only after the tree is complete.
    /// </summary>
    private void InitializeComponent()
    {
        // Shell: navigation column, header, page navigation and the section tabs.
        Title = "Backup AI";
        MinWidth = 760;
        MinHeight = 520;
        RootGrid.LayoutTransform = ZoomTransform;
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition());
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition());

        Place(RootGrid, SectionNavPanel, 0, 0);
        Grid.SetRowSpan(SectionNavPanel, 3);

        HeaderStatusBorder.Child = Row(HeaderStatusDot, HeaderStatusTextBlock);
        Place(RootGrid, Row(
            CreateButton("-", ZoomOutButton_Click),
            ZoomTextBlock,
            CreateButton("+", ZoomInButton_Click),
            HeaderStatusBorder), 0, 1);

        PageNavBar.Child = PageNavPanel;
        Place(RootGrid, PageNavBar, 1, 1);
        Place(RootGrid, MainTabControl, 2, 1);

        // Dashboard
        HealthBackupNowButton.Click += BackupNowButton_Click;
        HealthBanner.Child = Stack(HealthIconTextBlock, HealthTitleTextBlock, HealthDetailTextBlock, HealthBackupNowButton);
        LastBackupStatusBadge.Child = LastBackupStatusText;
        LastOpBadge.Child = LastOpBadgeText;
        AddTab(DashboardTab, Stack(
            AgentStatusTextBlock,
            HealthBanner,
            LastBackupStatusBadge,
            LastBackupTimeText,
            LastBackupJobText,
            LastBackupFileText,
            LastBackupSizeText,
            StatusTextBlock,
            NextBackupTextBlock,
            NextBackupDetailText,
            LastOpBadge,
            LastOpSubtitle,
            LastOpStateText,
            LastOpDestinationsText,
            LastOpMessageText,
            Row(TelegramTileDot, TelegramTileText),
            Row(BaleTileDot, BaleTileText),
            Row(SchedulerTileDot, SchedulerTileText),
            Row(ApiTileDot, ApiTileText)));

        // Jobs
        JobsListBox.SelectionChanged += JobsListBox_SelectionChanged;
        JobSourceFilesRadio.Checked += JobSourceType_Checked;
        JobSourceSqlRadio.Checked += JobSourceType_Checked;
        JobSqlConnectionPasswordBox.GotFocus += JobSqlConnectionPasswordBox_GotFocus;
        FetchSqlDatabasesButton.Click += FetchSqlDatabasesButton_Click;
        JobLocalCheckBox.Checked += JobLocalCheckBox_Changed;
        JobLocalCheckBox.Unchecked += JobLocalCheckBox_Changed;
        JobScheduleModeComboBox.SelectionChanged += JobScheduleField_Changed;
        JobScheduleTimeTextBox.TextChanged += JobScheduleField_Changed;
        JobIntervalHoursTextBox.TextChanged += JobScheduleField_Changed;
        JobCronTextBox.TextChanged += JobScheduleField_Changed;
        JobEmptyStateButton.Click += AddJobButton_Click;
        AddItems(JobCompressionComboBox, ("Fastest", "فشرده‌سازی سریع"), ("Optimal", "فشرده‌سازی متعادل"), ("SmallestSize", "کم‌حجم‌ترین"), ("NoCompression", "بدون فشرده‌سازی"));
        AddItems(JobScheduleModeComboBox, ("Daily", "روزانه"), ("Interval", "هر چند ساعت"), ("Cron", "Cron"));

        AddChildren(JobFilesPanel,
            JobSourcePathTextBox,
            Row(
                CreateButton("انتخاب فایل", BrowseJobFileButton_Click),
                CreateButton("انتخاب پوشه", BrowseJobFolderButton_Click)),
            JobVssCheckBox,
            JobExcludeTextBox);
        AddChildren(JobSqlPanel,
            JobSqlConnectionPasswordBox,
            JobSqlDatabasesTextBox,
            FetchSqlDatabasesButton,
            JobSqlStagingTextBox);
        AddChildren(JobLocalPanel,
            JobLocalPathTextBox,
            CreateButton("انتخاب پوشه", BrowseJobLocalFolderButton_Click));

        JobEditorTabs.Items.Add(new TabItem
        {
            Header = "مبدأ",
            Content = Stack(Row(JobSourceFilesRadio, JobSourceSqlRadio), JobCompressionComboBox, JobFilesPanel, JobSqlPanel)
        });
        JobEditorTabs.Items.Add(new TabItem
        {
            Header = "مقصد",
            Content = Stack(JobTelegramCheckBox, JobTelegramTrialNote, JobLocalCheckBox, JobLocalPanel, JobS3CheckBox, JobFtpCheckBox)
        });
        JobEditorTabs.Items.Add(new TabItem
        {
            Header = "زمان\u200Cبندی",
            Content = Stack(JobScheduleEnabledCheckBox, JobScheduleModeComboBox, JobScheduleTimeTextBox, JobIntervalHoursTextBox, JobCronTextBox, JobSchedulePreviewTextBlock)
        });
        JobEditorTabs.Items.Add(new TabItem
        {
            Header = "نگهداری",
            Content = Stack(JobRetentionEnabledCheckBox, JobKeepDailyTextBox, JobKeepWeeklyTextBox, JobKeepMonthlyTextBox)
        });

        JobEditorPanel.Child = Stack(
            JobNameTextBox,
            JobEnabledCheckBox,
            JobEditorTabs,
            JobStatusTextBlock,
            Row(
                CreateButton("اجرا", RunJobNowButton_Click),
                CreateButton("ذخیره", SaveJobButton_Click)));
        JobEmptyStatePanel.Child = Stack(JobEmptyStateTitle, JobEmptyStateText, JobEmptyStateButton, JobEmptyStateHint);

        var jobsGrid = new Grid();
        jobsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        jobsGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Place(jobsGrid, Stack(
            JobsListBox,
            Row(
                CreateButton("افزودن", AddJobButton_Click),
                CreateButton("کپی", DuplicateJobButton_Click),
                CreateButton("حذف", DeleteJobButton_Click)),
            JobsOverviewTextBlock), 0, 0);
        Place(jobsGrid, JobEditorPanel, 0, 1);
        Place(jobsGrid, JobEmptyStatePanel, 0, 1);
        JobsTab.Content = jobsGrid;
        MainTabControl.Items.Add(JobsTab);

        // General
        AddTab(GeneralTab, Stack(
            MaxPartSizeTextBox,
            MaxRetryCountTextBox,
            DeleteTemporaryFilesCheckBox,
            CreateButton("ذخیره", SaveGeneralButton_Click),
            GeneralStatusTextBlock));

        // S3
        S3AccessKeyPasswordBox.GotFocus += S3AccessKeyPasswordBox_GotFocus;
        S3AccessKeyPasswordBox.LostFocus += S3AccessKeyPasswordBox_LostFocus;
        S3SecretKeyPasswordBox.GotFocus += S3SecretKeyPasswordBox_GotFocus;
        S3SecretKeyPasswordBox.LostFocus += S3SecretKeyPasswordBox_LostFocus;
        SaveS3Button.Click += SaveS3Button_Click;
        AddTab(S3Tab, Stack(
            S3EndpointTextBox,
            S3BucketTextBox,
            S3RegionTextBox,
            S3KeyPrefixTextBox,
            S3AccessKeyPasswordBox,
            S3SecretKeyPasswordBox,
            SaveS3Button,
            S3StatusTextBlock));

        // FTP
        FtpPasswordBox.GotFocus += FtpPasswordBox_GotFocus;
        FtpModeAutoRadio.Checked += FtpMode_Checked;
        FtpModeExplicitRadio.Checked += FtpMode_Checked;
        FtpModeNoneRadio.Checked += FtpMode_Checked;
        TestFtpButton.Click += TestFtpButton_Click;
        AddTab(FtpTab, Stack(
            FtpHostTextBox,
            FtpPortTextBox,
            FtpUsernameTextBox,
            FtpPasswordBox,
            FtpRemotePathTextBox,
            Row(FtpModeAutoRadio, FtpModeExplicitRadio, FtpModeNoneRadio),
            FtpPlainWarning,
            FtpAcceptAnyCertificateCheckBox,
            Row(CreateButton("ذخیره", SaveFtpButton_Click), TestFtpButton),
            FtpStatusTextBlock));

        // Cleanup
        PreviewCleanupButton.Click += PreviewCleanupButton_Click;
        RunCleanupButton.Click += RunCleanupButton_Click;
        AddTab(CleanupTab, Stack(
            CleanupRetentionDaysTextBox,
            Row(PreviewCleanupButton, RunCleanupButton),
            CleanupSummaryTextBlock,
            CleanupSummaryGrid,
            CleanupStatusTextBlock));

        // Restore
        RunsListView.SelectionChanged += RunsListView_SelectionChanged;
        RunsListView.View = new GridView
        {
            Columns =
            {
                new GridViewColumn { Header = "کار", DisplayMemberBinding = new Binding(nameof(RunRow.JobName)) },
                new GridViewColumn { Header = "زمان", DisplayMemberBinding = new Binding(nameof(RunRow.StartedText)) },
                new GridViewColumn { Header = "وضعیت", DisplayMemberBinding = new Binding(nameof(RunRow.StatusText)) },
                new GridViewColumn { Header = "فایل", DisplayMemberBinding = new Binding("Run.FileName") }
            }
        };
        // The browse buttons name their target box in Tag, and FindName looks it up in the
        // window's name scope, which a window built in code has to be given.
        NameScope.SetNameScope(this, new NameScope());
        RegisterName(nameof(RestoreTargetTextBox), RestoreTargetTextBox);
        RegisterName(nameof(RestoreFilesTargetTextBox), RestoreFilesTargetTextBox);
        RestoreRunButton.Click += RestoreRunButton_Click;
        RestoreFilesButton.Click += RestoreFilesButton_Click;
        RestoreTabs.Items.Add(new TabItem
        {
            Header = "از سابقهٔ سرویس",
            Content = Stack(
                CreateButton("بازخوانی", RefreshRunsButton_Click),
                RunsListView,
                Row(RestoreTargetTextBox, CreateButton("انتخاب پوشه", BrowseRestoreTargetButton_Click, nameof(RestoreTargetTextBox))),
                RestorePasswordBox,
                RestoreRunStatusTextBlock,
                RestoreRunButton)
        });
        RestoreTabs.Items.Add(new TabItem
        {
            Header = "از فایل\u200Cهای پشتیبان",
            Content = Stack(
                Row(
                    CreateButton("انتخاب فایل", SelectRestoreFilesButton_Click),
                    CreateButton("انتخاب پوشه", SelectRestoreFolderButton_Click)),
                RestoreInputTextBlock,
                Row(RestoreFilesTargetTextBox, CreateButton("انتخاب پوشه", BrowseRestoreTargetButton_Click, nameof(RestoreFilesTargetTextBox))),
                RestoreFilesPasswordBox,
                RestoreFilesStatusTextBlock,
                RestoreFilesButton)
        });
        RestoreTab.Content = RestoreTabs;
        MainTabControl.Items.Add(RestoreTab);

        // License
        LicenseStateBorder.Child = LicenseStateTextBlock;
        AddGridRows(LicenseDetailsGrid, LicenseCustomerTextBlock, LicenseExpiresTextBlock, LicensePlanTextBlock, LicenseIdTextBlock);
        RequestNameTextBox.TextChanged += RequestField_TextChanged;
        RequestPhoneTextBox.TextChanged += RequestField_TextChanged;
        SendLicenseRequestButton.Click += SendLicenseRequestButton_Click;
        RequestTrackingPanel.Children.Add(RequestTrackingTextBox);
        ActivateLicenseButton.Click += ActivateLicenseButton_Click;
        AddItems(RequestPlanComboBox, ("basic", "پایه"), ("pro", "حرفه‌ای"), ("business", "سازمانی"));
        AddTab(LicenseTab, Stack(
            LicenseStateBorder,
            LicenseDetailsGrid,
            LicenseRequestTitle,
            RequestNameTextBox,
            RequestPhoneTextBox,
            RequestCompanyTextBox,
            RequestPlanComboBox,
            RequestMessageTextBox,
            RequestStatusTextBlock,
            SendLicenseRequestButton,
            RequestTrackingPanel,
            CreateButton("پلن\u200Cها", OpenPlansButton_Click),
            Row(MachineIdTextBox, CreateButton("کپی", CopyMachineIdButton_Click)),
            LicenseTextBox,
            LicenseActivateStatusTextBlock,
            Row(CreateButton("انتخاب فایل", BrowseLicenseButton_Click), ActivateLicenseButton)));

        // Encryption
        EncryptionPasswordBox.GotFocus += EncryptionPasswordBox_GotFocus;
        EncryptionPasswordConfirmBox.GotFocus += EncryptionPasswordBox_GotFocus;
        AddTab(EncryptionTab, Stack(
            EncryptionEnabledCheckBox,
            EncryptionPasswordBox,
            EncryptionPasswordConfirmBox,
            EncryptionStatusTextBlock,
            CreateButton("ذخیره", SaveEncryptionButton_Click)));

        // Alerts
        AlertsTrialNotice.Child = CreateButton("لایسنس", GoToLicenseButton_Click);
        AddTab(AlertsTab, Stack(
            AlertsTrialNotice,
            AlertEnabledCheckBox,
            AlertHoursTextBox,
            AlertBaleCheckBox,
            AlertTelegramCheckBox,
            AlertsStatusTextBlock,
            CreateButton("ذخیره", SaveAlertsButton_Click)));

        // Bale
        BaleTrialNotice.Child = CreateButton("لایسنس", GoToLicenseButton_Click);
        AddTab(BaleTab, Stack(
            BaleTrialNotice,
            BaleChatIdTextBox,
            CreateButton("ذخیره", SaveBaleNotificationsButton_Click),
            BaleNotificationSaveStatusTextBlock));

        // Telegram
        TelegramTrialNotice.Child = CreateButton("لایسنس", GoToLicenseButton_Click);
        SaveTelegramButton.Click += SaveTelegramButton_Click;
        TestTelegramButton.Click += TestTelegramButton_Click;
        AddTab(TelegramTab, Stack(
            TelegramTrialNotice,
            ChatIdTextBox,
            Row(SaveTelegramButton, TestTelegramButton)));

        // Proxy
        ProxyPasswordBox.GotFocus += ProxyPasswordBox_GotFocus;
        ProxyPasswordBox.LostFocus += ProxyPasswordBox_LostFocus;
        SaveProxyButton.Click += SaveProxyButton_Click;
        TestProxyButton.Click += TestProxyButton_Click;
        AddItems(ProxyTypeComboBox, (nameof(ProxyType.None), "بدون پروکسی"), (nameof(ProxyType.Http), "HTTP"), (nameof(ProxyType.Socks5), "SOCKS5"));
        AddTab(ProxyTab, Stack(
            Row(ProxyStatusLamp, ProxyStatusTextBlock),
            ProxyEnabledCheckBox,
            ProxyTypeComboBox,
            ProxyHostTextBox,
            ProxyPortTextBox,
            ProxyUsernameTextBox,
            ProxyPasswordBox,
            Row(SaveProxyButton, TestProxyButton)));

        Content = RootGrid;
    }

    /// <summary>
    /// Tabs appear in MainTabControl in the order this is called, interleaved with the tabs
    /// InitializeComponent adds directly.
    /// </summary>
    private void AddTab(TabItem tab, UIElement content)
    {
        // Only vertical scrolling is set. A ScrollViewer's horizontal bar defaults to Disabled, so
        // content is held to the viewport width and wrapped text blocks wrap instead of stretching
        // sideways.
        tab.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
        MainTabControl.Items.Add(tab);
    }

    /// <summary>
    /// Wires the handler exactly once per new button. Calling this twice with the same handler
    /// gives two separate buttons, not a doubled subscription. A handler shared by several buttons
    /// tells them apart by tag.
    /// </summary>
    private static Button CreateButton(string content, RoutedEventHandler handler, string? tag = null)
    {
        // Tag stays null when no tag is passed. Handlers shared by several buttons, such as the
        // restore-target browse handler, read it to find the text box registered under that name.
        var button = new Button { Content = content, Tag = tag };
        // The handler is attached to this new instance only, so two calls with the same handler
        // produce two buttons that each raise it once.
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// The stored value goes in each item's Tag (what SelectByTag and SelectedTag read), the
    /// caption in its Content; the first item is the fallback where one is needed.
    /// </summary>
    private static void AddItems(ComboBox comboBox, params (string Tag, string Caption)[] items)
    {
        // Items are appended in argument order, so the first tuple becomes index 0.
        foreach (var (tag, caption) in items)
        {
            // For example, the tuple ("Daily", "روزانه") becomes an item with Tag "Daily" that
            // displays the Persian caption.
            comboBox.Items.Add(new ComboBoxItem { Tag = tag, Content = caption });
        }
    }

    /// <summary>
    /// Uses the default StackPanel orientation, which is vertical, so children appear top to bottom
    /// in argument order.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        AddChildren(panel, children);
        return panel;
    }

    /// <summary>
    /// The same as Stack, but horizontal, so children line up side by side in the panel's flow
    /// direction.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        AddChildren(panel, children);
        return panel;
    }

    /// <summary>
    /// Adds the children in array order. A child that already has a parent makes Children.Add throw
    /// InvalidOperationException, so each control may be passed here only once.
    /// </summary>
    private static void AddChildren(Panel panel, params UIElement[] children)
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
    }

    /// <summary>
    /// Each child gets a new Auto-height row of its own. Starting from an empty grid, the four
    /// license text blocks end up in rows 0, 1, 2 and 3. If the grid already has rows, the new ones
    /// are added after them.
    /// </summary>
    private static void AddGridRows(Grid grid, params UIElement[] children)
    {
        foreach (var child in children)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The row count is read after the new row is added, so Count - 1 is the index of that
            // row.
            Grid.SetRow(child, grid.RowDefinitions.Count - 1);
            grid.Children.Add(child);
        }
    }

    /// <summary>
    /// Adds no row or column definitions itself; the caller must have defined enough of them,
    /// because WPF clamps an out-of-range index to the last existing row or column.
    /// </summary>
    private static void Place(Grid grid, UIElement element, int row, int column)
    {
        // The attached Row and Column values are set before Children.Add, so the element is placed
        // in its cell the first time the grid measures it.
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
