using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DilemmaDesktop.Makcu;
using DilemmaDesktop.Media;
using DilemmaDesktop.Models;
using DilemmaDesktop.NativeRuntime;
using DilemmaDesktop.Services;
using DilemmaDesktop.Windowing;
using DilemmaRemotePlayHost;

namespace DilemmaDesktop;

public partial class MainWindow
{
    private const string WorkoutsSection = "Workouts";

    /// <summary>
    /// The workouts that workout_active can name; "none" runs none. No workout is defined yet, so
    /// none is listed.
    /// </summary>
    private static readonly (string Id, string Label)[] SupportedWorkouts = [];

    private readonly UiSettings _uiSettings = UiSettingsStore.Load();
    private readonly NativeRuntimeApi _api;
    private readonly RemotePlayService _remotePlay;
    private readonly RuntimeLogTail _logTail;
    private readonly PreviewSharedMemoryReader _previewReader = new();
    private readonly PreviewSharedMemoryReader _clipRawReader = new("DilemmaClipRawV1");
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _settingsTimer;
    private readonly DispatcherTimer _logTimer;
    private readonly DispatcherTimer _controllerVisualizerTimer;

    private readonly IReadOnlyList<SettingDefinition> _leftDefinitions = SettingCatalog.All.Where(d => d.Section != "Titan").ToList();
    private readonly IReadOnlyList<SettingDefinition> _titanDefinitions = SettingCatalog.All.Where(d => d.Section == "Titan").ToList();
    private readonly List<(string Section, StackPanel Panel)> _settingsSections = new();
    private string? _selectedSettingsSection;

    // Settings state: remote values by key, the controls and rows built for them, per-key pending
    // saves, and the holds that keep a polled value from reverting a fresh edit.
    private readonly Dictionary<string, JsonElement> _state = new();
    private readonly Dictionary<string, FrameworkElement> _settingControls = new();
    private readonly Dictionary<string, FrameworkElement> _settingRows = new();
    private readonly Dictionary<string, TextBox> _sliderBoxes = new();
    private readonly Dictionary<string, CancellationTokenSource> _saveTokens = new();
    private readonly Dictionary<string, DateTime> _suppressRemoteUntil = new();
    private readonly Dictionary<string, DateTime> _logRateLimit = new();
    private readonly Dictionary<string, Button> _workoutButtons = new();
    private readonly HashSet<string> _activeSyncerErrors = new(StringComparer.OrdinalIgnoreCase);

    private bool _loading;
    private bool _authenticated;
    private bool _authenticatedUiInitialized;
    private bool _runtimeRunning;
    private bool _runtimeActionInProgress;
    private bool _syncerRunning;
    private bool _remotePlayUiBusy;
    private bool _makcuBusy;
    private bool _makcuFlashBusy;
    private bool _makcuUiLoading;
    private bool _clipSaving;
    private bool _capturingClipHotkey;
    private string _setupMode = "virtual_controller";
    private string _remotePlayPlatform = "playstation";
    private string _syncerMode = "legacy";
    private string _activeWorkout = "none";

    // Output log.
    private bool _runtimeLogAtLineStart = true;
    private string _runtimeLogPendingText = string.Empty;

    // Preview: the worker hands frames to the UI through _latestPreviewFrame.
    private bool _previewEnabled;
    private int _previewRefreshRate = 60;
    private int _previewUiPumpQueued;
    private int _previewVolumeHoverVersion;
    private PreviewFrame? _latestPreviewFrame;
    private DateTime _lastPreviewFrameUtc = DateTime.MinValue;
    private WriteableBitmap? _previewBitmap;
    private int _previewBitmapStride;
    private CancellationTokenSource? _previewWorkerCts;
    private Task? _previewWorkerTask;
    private FullscreenPreviewWindow? _fullscreenWindow;

    // Media: clip buffer, audio route and the clip hotkey.
    private RollingClipRecorder? _clipRecorder;
    private CaptureAudioMonitor? _audioMonitor;
    private CaptureAudioMonitor? _desktopClipAudioMonitor;
    private string _activeAudioRoute = string.Empty;
    private bool _remotePcmSubscribed;
    private GlobalHotkey? _clipHotkey;

    // Parts of the settings UI that are built in code.
    private CheckBox? _globalControllerVisualizerToggle;
    private CheckBox? _syncerAdvancedOptionsToggle;
    private Button? _humanizedTimingModeButton;
    private Button? _legacyTimingModeButton;
    private StackPanel? _humanizedTimingModeHost;
    private StackPanel? _legacyTimingModeHost;
    private Border? _timingModifiersHost;
    private Button? _syncerHeaderButton;
    private StackPanel? _syncerLegacyLivePanel;
    private StackPanel? _syncerMarcLivePanel;
    private TextBlock? _syncerLiveStatusValue;
    private TextBlock _syncerGamePresenceValue = null!;
    private TextBlock _syncerPlayersValue = null!;
    private TextBlock _syncerGameIpValue = null!;
    private TextBlock _syncerDesyncStatusValue = null!;
    private TextBlock _syncerAvgInValue = null!;
    private TextBlock _syncerAvgOutValue = null!;
    private TextBlock _syncerOutDeltaValue = null!;
    private TextBlock _syncerMarcStatusValue = null!;
    private TextBlock _syncerMarcIntervalValue = null!;
    private TextBlock _syncerMarcJitterValue = null!;
    private TextBlock _syncerMarcAverageValue = null!;
    private TextBlock _syncerMarcBufferValue = null!;
    private TextBlock _syncerMarcEffectiveDelayValue = null!;
    private Ellipse? _syncerGameStatusDot;
    private Ellipse? _syncerDesyncStatusDot;

    public MainWindow()
    {
        // Selection and check events raised while the XAML loads are not user changes.
        _loading = true;
        InitializeComponent();
        try
        {
            SelectComboByTag(AccentCombo, _uiSettings.Accent);
            SelectComboByTag(AppearanceCombo, _uiSettings.Appearance);
            SelectComboByTag(InterfaceScaleCombo, NormalizeInterfaceScalePercent(_uiSettings.InterfaceScalePercent).ToString(CultureInfo.InvariantCulture));
            SelectComboByTag(DetectionBoxSizingCombo, _uiSettings.DetectionBoxSizingMode);
            SelectComboByTag(GradientDirectionCombo, _uiSettings.CustomGradientDirection);
            SelectComboByTag(CustomPanelBackgroundCombo, _uiSettings.CustomPanelBackground);
        }
        finally
        {
            _loading = false;
        }

        ApplyCurrentTheme();
        ApplyInterfaceScale();
        UpdateCustomAppearanceControls();
        DilemmaDesktop.NativeRuntime.Detection.MeterDetector.SetDetectionBoxSizingMode(_uiSettings.DetectionBoxSizingMode);
        DilemmaDesktop.NativeRuntime.Detection.MeterDetector.SetDetectionBoxColor(_uiSettings.DetectionBoxColor);

        _api = new NativeRuntimeApi();
        _remotePlay = new RemotePlayService();
        _logTail = new RuntimeLogTail(_api.RuntimeLogPath);
        _previewRefreshRate = NormalizePreviewRefreshRate(_uiSettings.PreviewRefreshRate);
        _api.SetPreviewRefreshRate(_uiSettings.ClipEnabled ? Math.Max(_previewRefreshRate, _uiSettings.ClipFps) : _previewRefreshRate);
        _api.SetRawClipEnabled(_uiSettings.ClipEnabled && !_uiSettings.ClipIncludeOverlays);

        // This DispatcherTimer constructor also starts the timer. The session opens with the first
        // settings load; until then the settings timer retries it.
        _statusTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, async (_, _) => await RefreshStatusAsync(), Dispatcher);
        _settingsTimer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, async (_, _) =>
        {
            if (_authenticated)
            {
                await RefreshLiveSettingsAsync();
            }
            else
            {
                await OpenSessionAsync();
            }
        }, Dispatcher);
        _logTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) =>
        {
            // A log file held by its writer is read on a later tick.
            try { PumpLogs(); } catch (IOException) { }
        }, Dispatcher);
        // Draws about 30 times a second while the runtime runs or starts; Launch_Click restarts it.
        _controllerVisualizerTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) =>
        {
            UpdateControllerVisualizer();
            if (!_runtimeRunning && !_runtimeActionInProgress)
            {
                _controllerVisualizerTimer?.Stop();
            }
        }, Dispatcher);

        InitializeMediaUi();
        MakcuFlashRefreshButton.Click += (_, _) => RefreshMakcuFlashPorts();
        RefreshMakcuFlashPorts();
        ClipHotkeyButton.PreviewKeyDown += ClipHotkeyButton_PreviewKeyDown;
        SourceInitialized += (_, _) =>
        {
            _clipHotkey = new GlobalHotkey(this, () => PreviewClip_Click(this, new RoutedEventArgs()));
            UpdateClipHotkeyRegistration();
        };
        Loaded += async (_, _) => await OpenSessionAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        _statusTimer.Stop();
        _settingsTimer.Stop();
        _logTimer.Stop();
        _controllerVisualizerTimer.Stop();
        StopPreviewWorker();
        StopMediaAudioRoute();
        _clipRecorder?.Dispose();
        _clipHotkey?.Dispose();
        _ = _remotePlay.StopHostAsync();
        _api.Dispose();
        _previewReader.Dispose();
        _clipRawReader.Dispose();
        base.OnClosed(e);
    }

    private async Task OpenSessionAsync()
    {
        await LoadBuildsAsync();
        await LoadSettingsAsync(true);
    }

    /// <summary>
    /// Reads the settings from the runtime. The first load that succeeds opens the session: it
    /// builds the settings UI and then fills the parts of the window that need settings.
    /// refreshSelection also applies values that are held after a recent edit.
    /// </summary>
    private async Task LoadSettingsAsync(bool refreshSelection = true)
    {
        Dictionary<string, JsonElement> fresh;
        try
        {
            using var document = await _api.GetSettingsAsync();
            fresh = document.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        }
        catch (Exception ex)
        {
            BackendStateText.Text = "Runtime issue";
            AppendUiLogOncePer("settings_load", "Settings load failed: " + ex.Message, TimeSpan.FromSeconds(5));
            return;
        }

        var firstLoad = !_authenticated;
        _authenticated = true;
        if (!_authenticatedUiInitialized)
        {
            BuildSettingsUi();
            _authenticatedUiInitialized = true;
        }

        ApplyState(fresh, refreshSelection);
        if (!firstLoad)
        {
            return;
        }

        await NormalizeLegacyPreviewModeAsync();
        UpdateMakcuFlashUi();
        await RefreshCaptureSourcesAsync();
        RestartMediaAudioRoute();
        await RefreshControllersAsync();
        if (_setupMode == "remote_play")
        {
            await RefreshRemotePlayUiAsync(discover: true);
        }

        await RefreshStatusAsync();
    }

    /// <summary>
    /// The build list: {"active": n, "builds": [{"number": n, "name": "..."}]}.
    /// </summary>
    private async Task LoadBuildsAsync()
    {
        try
        {
            using var document = await _api.GetBuildsAsync();
            var root = document.RootElement;
            var builds = root.TryGetProperty("builds", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(b => new BuildProfile(GetInt(b, "number", 1), GetString(b, "name", "Build"))).ToList()
                : new List<BuildProfile>();
            var active = GetInt(root, "active", GetStateInt("build_number", 1));
            var wasLoading = _loading;
            _loading = true;
            try
            {
                BuildSelector.ItemsSource = builds;
                BuildSelector.SelectedItem = builds.FirstOrDefault(b => b.Number == active);
            }
            finally
            {
                _loading = wasLoading;
            }
        }
        catch (Exception ex)
        {
            AppendUiLogOncePer("builds_load", "Build list load failed: " + ex.Message, TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Makes the chosen build the active one. Saves still queued belong to the previous build, so
    /// they are dropped, and the settings of the new build are loaded in full.
    /// </summary>
    private async void BuildSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || !_authenticated || BuildSelector.SelectedItem is not BuildProfile build)
        {
            return;
        }

        CancelPendingSettingSaves();
        await SaveSettingAsync("build_number", build.Number, immediate: true);
        await LoadSettingsAsync(true);
        AppendUiLog($"Active build: {build.Name}.");
    }

    private async void ControllerHidingToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || !_authenticated)
        {
            return;
        }

        await SaveSettingAsync("controller_hiding", ControllerHidingToggle.IsChecked == true, immediate: true);
    }

    /// <summary>
    /// Builds every section's options once, so each setting keeps one control for the whole
    /// session; the section list only chooses which panel is shown. Timing Modifiers are shown
    /// inside Timing.
    /// </summary>
    private void BuildSettingsUi()
    {
        foreach (var section in _leftDefinitions.Select(d => d.Section).Distinct().Where(s => s != "Timing Modifiers").Append(WorkoutsSection))
        {
            _settingsSections.Add((section, BuildSettingsSectionPanel(section)));
        }

        BuildTitanSettingsUi();

        _globalControllerVisualizerToggle = new CheckBox
        {
            Content = "Show live controller",
            Tag = "show_virtual_controller",
            IsChecked = true,
            Style = (Style)FindResource("SwitchStyle"),
            Margin = new Thickness(0, 6, 0, 2)
        };
        _globalControllerVisualizerToggle.Checked += DynamicToggle_Changed;
        _globalControllerVisualizerToggle.Unchecked += DynamicToggle_Changed;
        SettingsRootPage.Children.Add(_globalControllerVisualizerToggle);

        PopulateSettingsSectionList();
    }

    private StackPanel BuildSettingsSectionPanel(string section)
    {
        var options = new StackPanel();
        options.Children.Add(new TextBlock
        {
            Text = SettingsSectionDisplayName(section).ToUpperInvariant(),
            Style = (Style)FindResource("HeadingStyle")
        });

        if (section == WorkoutsSection)
        {
            options.Children.Add(CreateWorkoutOptionsPanel());
            return options;
        }

        if (section == "Timing")
        {
            AddTimingModeControls(options);
            AddTimingModifiersUi(options);
        }
        else
        {
            foreach (var definition in _leftDefinitions.Where(d => d.Section == section))
            {
                options.Children.Add(CreateSettingRow(definition));
            }
        }

        if (section == "Syncer")
        {
            // The advanced syncer rows are shown only while this toggle is on.
            _syncerAdvancedOptionsToggle = _settingControls.GetValueOrDefault("syncer_use_advanced_options") as CheckBox;
            if (_syncerAdvancedOptionsToggle is not null)
            {
                _syncerAdvancedOptionsToggle.Checked += (_, _) => UpdateSyncerModeVisibility();
                _syncerAdvancedOptionsToggle.Unchecked += (_, _) => UpdateSyncerModeVisibility();
            }

            AddSyncerStatusUi(options);
        }

        AddSectionResetUi(options, section);
        return options;
    }

    /// <summary>
    /// One button per section. Quick Stop works only in Legacy mode (QuickStopManager), so that
    /// section is listed only then. The selection stays when the section is still listed,
    /// otherwise the first section is shown.
    /// </summary>
    private void PopulateSettingsSectionList()
    {
        var humanized = IsHumanizedModeActive();
        var listed = _settingsSections.Where(s => !humanized || s.Section != "Quick Stop").ToList();
        if (listed.All(s => s.Section != _selectedSettingsSection))
        {
            _selectedSettingsSection = listed.FirstOrDefault().Section;
        }

        SettingsSectionList.Children.Clear();
        SettingsOptionsHost.Children.Clear();
        foreach (var (section, panel) in listed)
        {
            var button = new Button
            {
                Content = SettingsSectionDisplayName(section),
                Tag = section,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 4)
            };
            button.Click += SettingsSection_Click;
            SetSelectedButton(button, section == _selectedSettingsSection);
            SettingsSectionList.Children.Add(button);
            if (section == _selectedSettingsSection)
            {
                SettingsOptionsHost.Children.Add(panel);
            }
        }
    }

    private void SettingsSection_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string section })
        {
            _selectedSettingsSection = section;
            PopulateSettingsSectionList();
        }
    }

    private static string SettingsSectionDisplayName(string section) => section switch
    {
        "Controller Behavior" => "Humanization",
        _ => section
    };

    /// <summary>
    /// Humanized is the mode whose controller_behavior_mode is "constrained", and the default.
    /// </summary>
    private bool IsHumanizedModeActive() =>
        string.Equals(GetStateString("controller_behavior_mode", "constrained"), "constrained", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rhythm tempo is shown times 100 (ParseSliderDisplayValue divides it back), with the step's
    /// places scaled to match.
    /// </summary>
    private static string FormatSliderDisplay(string key, double value, double step) =>
        IsRhythmTempoSetting(key) ? FormatNumber(value * 100, step * 100) : FormatNumber(value, step);

    /// <summary>
    /// Rounds to the nearest multiple of step; the second rounding drops binary noise such as
    /// 0.30000000000000004. A step of zero or less leaves the value as it is.
    /// </summary>
    private static double RoundToStep(double value, double step) =>
        step <= 0 ? value : Math.Round(Math.Round(value / step) * step, 6);

    /// <summary>
    /// The value sent for a slider: whole-step sliders send an int, finer steps a double.
    /// </summary>
    private static object ValueForDefinition(SettingDefinition? definition, double value) =>
        definition is not null && definition.Step >= 1 ? (int)Math.Round(value) : value;

    private void UpdateWorkoutButtons()
    {
        foreach (var (id, button) in _workoutButtons)
        {
            var active = string.Equals(id, _activeWorkout, StringComparison.OrdinalIgnoreCase);
            button.Content = active ? "■ Stop" : "▶ Start";
            button.SetResourceReference(Control.ForegroundProperty, active ? "DangerBrush" : "SuccessBrush");
        }
    }

    private async void WorkoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || !_authenticated || sender is not Button { Tag: string id })
        {
            return;
        }

        // Clicking the running workout stops it; any other starts it in place of the running one.
        _activeWorkout = string.Equals(id, _activeWorkout, StringComparison.OrdinalIgnoreCase) ? "none" : id;
        UpdateWorkoutButtons();
        await SaveSettingAsync("workout_active", _activeWorkout, immediate: true);
    }

    /// <summary>
    /// A known workout id (any case) in its listed form; anything else is "none".
    /// </summary>
    private static string NormalizeWorkout(string? workout) =>
        SupportedWorkouts.FirstOrDefault(w => string.Equals(w.Id, workout?.Trim(), StringComparison.OrdinalIgnoreCase)).Id ?? "none";

    private void UpdateControllerVisualizer()
    {
        if (ControllerVisualizerHost.Visibility != Visibility.Visible)
        {
            return;
        }

        var (physical, output, isXbox) = _api.GetControllerStates();
        ControllerVisualizer.SetState(physical, output, _runtimeRunning, IsHumanizedModeActive() ? "constrained" : "legacy", isXbox);
    }

    private void UpdateGlobalControllerVisualizerVisibility()
    {
        var show = GetStateBool("show_virtual_controller", true);
        ControllerVisualizerHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            UpdateControllerVisualizer();
        }
    }

    private void SyncMakcuUi()
    {
        UpdateMakcuFlashUi();
    }

    /// <summary>
    /// The MAKCU output starts in the firmware mode (PS5 or Xbox) of the saved setup_mode, so the
    /// chosen mode is saved before the launch reads it. The MAKCU controls stay locked meanwhile.
    /// </summary>
    private async Task EnsureMakcuFirmwareModeAsync()
    {
        _makcuBusy = true;
        SyncMakcuUi();
        try
        {
            await SavePatchAsync(new Dictionary<string, object?> { ["setup_mode"] = _setupMode });
            AppendUiLog($"MAKCU firmware mode: {ModeLabel(_setupMode)}.");
        }
        finally
        {
            _makcuBusy = false;
            SyncMakcuUi();
        }
    }

    /// <summary>
    /// Starts the audio route for the current settings unless it already runs. Remote Play audio
    /// is played by its service and reaches clips through RemotePlayPcmBus. Otherwise the capture
    /// card's audio plays to the chosen output while output sound is on (window capture has no
    /// card audio), and goes to the clip buffer when clip capture audio is on. Desktop audio goes
    /// to the clip buffer only.
    /// </summary>
    private void EnsureMediaAudioRoute()
    {
        var remotePlay = _setupMode == "remote_play";
        var cardAudio = !remotePlay && SelectedTag(CaptureModeCombo) != "window";
        var playback = cardAudio && _uiSettings.OutputSoundEnabled;
        var clipCapture = _clipRecorder is not null && _uiSettings.ClipIncludeCaptureAudio;
        var clipDesktop = _clipRecorder is not null && _uiSettings.ClipIncludeDesktopAudio;
        var route = string.Join("|", _setupMode, cardAudio, _uiSettings.CaptureAudioSourceId, playback ? _uiSettings.CaptureAudioPlaybackId : "-", clipCapture, clipDesktop);
        if (route == _activeAudioRoute)
        {
            return;
        }

        StopMediaAudioRoute();
        _activeAudioRoute = route;
        if (remotePlay && clipCapture)
        {
            RemotePlayPcmBus.AudioDecoded += OnRemotePlayPcm;
            _remotePcmSubscribed = true;
        }

        if (cardAudio && (playback || clipCapture))
        {
            try
            {
                var hint = (CaptureSourceCombo.SelectedItem as CaptureDevice)?.Name ?? _uiSettings.CaptureDeviceName;
                _audioMonitor = new CaptureAudioMonitor(_uiSettings.CaptureAudioSourceId, playback ? _uiSettings.CaptureAudioPlaybackId : null, clipCapture ? _clipRecorder : null, sourceNameHint: hint);
                AudioRouteStatus.Text = (playback ? "Playing " : "Recording for clips: ") + _audioMonitor.SourceName;
            }
            catch (Exception ex)
            {
                AudioRouteStatus.Text = "Capture audio: " + ex.Message;
            }
        }

        if (clipDesktop)
        {
            try
            {
                _desktopClipAudioMonitor = new CaptureAudioMonitor("default", null, _clipRecorder, desktopLoopback: true);
            }
            catch (Exception ex)
            {
                AudioRouteStatus.Text = "Desktop audio: " + ex.Message;
            }
        }

        UpdatePreviewAudioIcon();
    }

    /// <summary>
    /// Decoded Remote Play audio, raised on the service's thread; it goes to the clip buffer.
    /// </summary>
    private void OnRemotePlayPcm(byte[] pcm16, long timestamp, int sampleRate, int channels)
    {
        _clipRecorder?.AddAudio(pcm16, timestamp, sampleRate, channels, false);
    }

    private void UpdateSyncerHeaderButton()
    {
        if (_syncerHeaderButton is null)
        {
            return;
        }

        _syncerHeaderButton.Content = _syncerRunning ? "■ Stop" : "▶ Start";
        _syncerHeaderButton.ToolTip = _syncerRunning ? "Stop Syncer" : "Start Syncer";
        _syncerHeaderButton.SetResourceReference(Control.ForegroundProperty, _syncerRunning ? "DangerBrush" : "SuccessBrush");
    }

    /// <summary>
    /// The clip hotkey works system-wide while clipping is on; it saves a clip like the preview's
    /// clip button.
    /// </summary>
    private void UpdateClipHotkeyRegistration()
    {
        var hotkey = _uiSettings.ClipHotkey;
        ClipHotkeyButton.Content = string.IsNullOrWhiteSpace(hotkey) ? "Clip hotkey…" : "Clip hotkey: " + hotkey;
        _clipHotkey?.Unregister();
        if (_clipHotkey is null || !_uiSettings.ClipEnabled || string.IsNullOrWhiteSpace(hotkey))
        {
            return;
        }

        try
        {
            var gesture = (KeyGesture)new KeyGestureConverter().ConvertFromInvariantString(hotkey)!;
            if (!_clipHotkey.Register(gesture.Modifiers, gesture.Key))
            {
                AppendUiLog($"Clip hotkey {hotkey} is in use by another program.");
            }
        }
        catch (Exception ex)
        {
            AppendUiLog($"Clip hotkey {hotkey} cannot be used: {ex.Message}");
        }
    }

    /// <summary>
    /// The next key pressed on the button, with its modifiers, becomes the clip hotkey; Escape
    /// keeps the current one.
    /// </summary>
    private void ClipHotkeyButton_Click(object sender, RoutedEventArgs e)
    {
        _clipHotkey?.Unregister();
        _capturingClipHotkey = true;
        ClipHotkeyButton.Content = "Press a key… (Esc cancels)";
    }

    private void ClipHotkeyButton_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_capturingClipHotkey)
        {
            return;
        }

        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        if (key != Key.Escape)
        {
            try
            {
                // KeyGesture refuses plain letters and digits, which would fire while typing.
                _uiSettings.ClipHotkey = new KeyGesture(key, Keyboard.Modifiers).GetDisplayStringForCulture(CultureInfo.InvariantCulture);
                UiSettingsStore.Save(_uiSettings);
            }
            catch (NotSupportedException)
            {
                ClipHotkeyButton.Content = "Add Ctrl, Alt or Shift…";
                return;
            }
        }

        _capturingClipHotkey = false;
        UpdateClipHotkeyRegistration();
    }
}
