/*
 * Constructs the main window. It loads settings into the controls, creates the status, proxy-probe
 * and debounce timers, then connects the proxy controls to the change handler. Window-wide fields
 * hold the job list, unsaved job ids, navigation maps and zoom factor. Small helpers read and
 * write a JSON UI-state file and swallow any failure.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BackupAgent.Core.Models;
using BackupAgent.Core.Licensing;
using BackupAgent.Services;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.Json;

namespace BackupAgent.UI;

public partial class MainWindow : Window
{
    private List<BackupJobDefinition> _jobs = new();
    /// <summary>
    /// Job ids compare case-insensitively, so ids that differ only in case count as one entry.
    /// </summary>
    private readonly HashSet<string> _unsavedJobIds = new(StringComparer.OrdinalIgnoreCase);
    private bool _botsAllowed = true;
    private readonly LicenseRequestClient _licenseRequestClient = new(null);
    private IReadOnlyList<NavSection> _sections = Array.Empty<NavSection>();
    private readonly Dictionary<NavSection, TabItem> _lastPageInSection = new();
    private readonly Dictionary<NavSection, RadioButton> _sectionButtons = new();
    private IReadOnlyList<string> _restoreInputFiles = Array.Empty<string>();
    private double _zoom = 1;

    public MainWindow()
    {
        InitializeComponent();
        InitializeWindowState();
        BuildNavigation();
        // Settings are loaded and copied into the controls before the change handlers below are
        // attached, so this initial fill starts no proxy checks.
        _settingsManager = new SettingsManager();
        _agentApiClient = new AgentApiClient();
        _settings = _settingsManager.Load();
        LoadSettingsToUi();
        InitializeLicensePage();
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;

        // The status poll runs every 5 s, the proxy probe every 30 s but only while the proxy tab
        // is shown, and the debounce after 800 ms.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _statusTimer.Tick += async (_, _) => await RefreshAgentStatusAsync();
        _proxyProbeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _proxyProbeTimer.Tick += async (_, _) => { if (IsProxyTabSelected()) await ProbeProxyConnectionAsync(); };
        _proxyDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // The debounce timer stops itself on its first tick, which makes it a one-shot timer that
        // ProxyConfiguration_Changed re-arms.
        _proxyDebounceTimer.Tick += async (_, _) => { _proxyDebounceTimer.Stop(); if (IsProxyTabSelected()) await ProbeProxyConnectionAsync(); };

        MainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
        // Every editable proxy control, including both check and uncheck, routes to the same
        // change handler.
        ProxyEnabledCheckBox.Checked += ProxyConfiguration_Changed;
        ProxyEnabledCheckBox.Unchecked += ProxyConfiguration_Changed;
        ProxyTypeComboBox.SelectionChanged += ProxyConfiguration_Changed;
        ProxyHostTextBox.TextChanged += ProxyConfiguration_Changed;
        ProxyPortTextBox.TextChanged += ProxyConfiguration_Changed;
        ProxyUsernameTextBox.TextChanged += ProxyConfiguration_Changed;
        ProxyPasswordBox.PasswordChanged += ProxyConfiguration_Changed;
        CleanupRetentionDaysTextBox.TextChanged += CleanupRetentionDaysTextBox_TextChanged;
    }

    private static UiState? LoadUiState()
    {
        // A missing file, a read error or bad JSON yields null instead of an exception.
        try { return File.Exists(UiStateFile) ? JsonSerializer.Deserialize<UiState>(File.ReadAllText(UiStateFile)) : null; }
        catch { return null; }
    }

    private static void SaveUiState(UiState state)
    {
        // The folder is created first, and any write error is ignored, so failing to save UI state
        // never reaches the user.
        try { Directory.CreateDirectory(Path.GetDirectoryName(UiStateFile)!); File.WriteAllText(UiStateFile, JsonSerializer.Serialize(state)); }
        catch { }
    }

    private void MainWindow_ZoomMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Only Ctrl plus the wheel zooms, by one step per event whatever the delta size. Marking
        // the event handled keeps parent elements from also handling the wheel.
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
        StepZoom(e.Delta > 0 ? 1 : -1); e.Handled = true;
    }
}
