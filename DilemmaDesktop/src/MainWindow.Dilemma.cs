/*
 * Fills and restores the capture-source and output-system controls on the main window, and drives
 * the Remote Play console, account, audio and controller pickers. Refresh methods repopulate each
 * combo, then pick the item matching a saved state value, falling back to the first item, and
 * write changes back through SavePatchAsync. The _loading and _remotePlayUiBusy flags mark
 * programmatic updates: the selection handlers here return early while either is set, so filling a
 * combo does not save or re-trigger work. UpdateRemotePlayStatusUi recomputes every Remote Play
 * label, colour and button state and is called after each change.
 */
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using DilemmaDesktop.Models;
using DilemmaDesktop.Services;

namespace DilemmaDesktop;

public partial class MainWindow
{
    private async Task RefreshCaptureSourcesAsync()
    {
        // The combo tag wins when one is selected; otherwise the saved use_window_capture flag
        // picks between window and card lists.
        if (!_authenticated) return;
        var mode = SelectedTag(CaptureModeCombo) ?? (GetStateBool("use_window_capture", false) ? "window" : "card");
        // _loading stays raised while the list is rebuilt, and the finally resets it to false even
        // on the early return in window mode or on an exception.
        _loading = true;
        try
        {
            // Clearing ItemsSource first means a failed enumeration leaves an empty combo rather
            // than stale entries.
            CaptureSourceCombo.ItemsSource = null;
            if (mode == "window")
            {
                var windows = await _api.GetWindowsAsync();
                CaptureSourceCombo.ItemsSource = windows;
                var savedHwnd = GetStateLong("window_capture_hwnd", 0);
                // Falls back to the first window when the saved handle is no longer listed; an
                // empty list leaves no selection.
                CaptureSourceCombo.SelectedItem = windows.FirstOrDefault(w => w.Hwnd == savedHwnd)
                    ?? windows.FirstOrDefault();
                return;
            }

            var cards = DirectShowDeviceEnumerator.Enumerate();
            CaptureSourceCombo.ItemsSource = cards;
            var savedIndex = GetStateInt("capture_card_number", 0);
            var savedName = _uiSettings.CaptureDeviceName;
            // A saved device name is matched before the saved index, case-insensitively, so a card
            // whose index moved is still found.
            var selected = !string.IsNullOrWhiteSpace(savedName)
                ? cards.FirstOrDefault(d => string.Equals(d.Name, savedName, StringComparison.OrdinalIgnoreCase))
                : null;
            // Example: saved name matches nothing and saved index 1 is absent, so the first card
            // is chosen; an empty list yields null.
            selected ??= cards.FirstOrDefault(d => d.Index == savedIndex) ?? cards.FirstOrDefault();
            CaptureSourceCombo.SelectedItem = selected;
            // When the device was found at a different index, for example a saved name now at
            // index 2 with capture_card_number 0, the new index is persisted.
            if (selected is not null && selected.Index != savedIndex)
            {
                // The save is not awaited, so the refresh finishes without waiting for it and its
                // outcome is not observed here.
                _ = SavePatchAsync(new Dictionary<string, object?>
                {
                    ["use_window_capture"] = false,
                    ["capture_card_number"] = selected.Index,
                });
            }
        }
        catch (Exception ex)
        {
            // Failures only reach the UI log; the combo is left empty from the earlier clear.
            AppendUiLog($"Capture source refresh failed: {ex.Message}");
        }
        finally
        {
            _loading = false;
        }
    }


    private async void OutputModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while controls are being filled programmatically.
        if (_loading || OutputModeCombo.SelectedItem is not ComboBoxItem item) return;
        // An item with no tag is treated as the virtual controller mode.
        var mode = NormalizeOutputMode(item.Tag?.ToString() ?? "virtual_controller");
        // Reselecting the active mode does nothing, which also stops SelectOutputModeCombo's own
        // updates from looping back here.
        if (string.Equals(mode, _setupMode, StringComparison.OrdinalIgnoreCase)) return;
        await ChangeOutputModeAsync(mode);
    }

    /// <summary>
    /// Ignored during loading or while a Remote Play operation holds the busy flag.
    /// </summary>
    private async void PlayStationPlatform_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _remotePlayUiBusy) return;
        _remotePlayPlatform = "playstation";
        SetRemotePlayPlatformUi();
        // Only the platform is recorded; console and account are passed as null.
        _remotePlay.RememberSelection(_remotePlayPlatform, null, null);
        await SavePatchAsync(new Dictionary<string, object?>
        {
            ["remote_play_platform"] = _remotePlayPlatform,
        });
        // Saves the platform before rediscovering consoles.
        await RefreshRemotePlayUiAsync(discover: true);
    }

    private async Task ChangeOutputModeAsync(string mode)
    {
        mode = NormalizeOutputMode(mode);
        // Switching is refused while a script runs, and the combo is put back to the current mode
        // so the UI matches _setupMode.
        if (_runtimeRunning)
        {
            AppendUiLog("Stop the active script before switching output systems.");
            SelectOutputModeCombo(_setupMode);
            return;
        }

        // _setupMode is set before the UI and audio routing are refreshed, since those steps may
        // read it.
        _setupMode = mode;
        SetOutputModeUi(mode);
        RefreshMediaAudioSections();
        RestartMediaAudioRoute();
        // is_dilpy is true only for virtual_controller; every other mode saves false.
        await SavePatchAsync(new Dictionary<string, object?>
        {
            ["setup_mode"] = mode,
            ["is_dilpy"] = mode == "virtual_controller",
        }, "Output system changed");
        // Entering Remote Play triggers console discovery; any other mode stops the Remote Play
        // host.
        if (mode == "remote_play")
            await RefreshRemotePlayUiAsync(discover: true);
        else
            await _remotePlay.StopHostAsync();
    }

    /// <summary>
    /// Shows exactly one output panel per mode, with both MAKCU modes sharing the MAKCU panel.
    /// </summary>
    private void SetOutputModeUi(string mode)
    {
        mode = NormalizeOutputMode(mode);
        var isRemotePlay = mode == "remote_play";
        var isVigem = mode == "virtual_controller";
        var isTitan = mode == "titan2";
        RemotePlayPanel.Visibility = isRemotePlay ? Visibility.Visible : Visibility.Collapsed;
        RemotePlayPlatformSelector.Visibility = isRemotePlay ? Visibility.Visible : Visibility.Collapsed;
        ControllersPanel.Visibility = isVigem ? Visibility.Visible : Visibility.Collapsed;
        TitanPanel.Visibility = isTitan ? Visibility.Visible : Visibility.Collapsed;
        MakcuPanel.Visibility = mode is "makcu_ps5" or "makcu_xbox" ? Visibility.Visible : Visibility.Collapsed;
        SyncMakcuUi();
        OutputModeHint.Text = mode switch
        {
            "remote_play" => "Dilemma sends its processed controller state directly through the console Remote Play session. No virtual controller or video stream is created.",
            "titan2" => "Titan Two is the physical input/output bridge.",
            "makcu_ps5" => "MAKCU native PS5 output: controller to Windows, correction via USB2, USB1 to PS5.",
            "makcu_xbox" => "MAKCU native Xbox output: physical controller remains on Windows; USB2 sends processed output.",
            _ => "ViGEmBus creates a virtual controller for compatibility with an external Remote Play client.",
        };
        SelectOutputModeCombo(mode);
        // The mode combo is locked while a script runs, matching the refusal in
        // ChangeOutputModeAsync.
        OutputModeCombo.IsEnabled = !_runtimeRunning;
        SetRemotePlayPlatformUi();
        UpdateRemotePlayStatusUi();
    }

    /// <summary>
    /// Saves and restores the caller's _loading value rather than forcing false, so a surrounding
    /// load stays marked.
    /// </summary>
    private void SelectOutputModeCombo(string mode)
    {
        var prevLoading = _loading;
        _loading = true;
        // makcu_xbox has no separate combo entry; it selects the makcu_ps5 item.
        try { SelectComboByTag(OutputModeCombo, NormalizeOutputMode(mode) == "makcu_xbox" ? "makcu_ps5" : NormalizeOutputMode(mode)); }
        finally { _loading = prevLoading; }
    }

    /// <summary>
    /// Lowercases, trims and turns hyphens and spaces into underscores before matching. For example
    /// "Titan-Two" becomes "titan_two" and maps to "titan2", while null, empty or unknown text maps
    /// to "virtual_controller".
    /// </summary>
    private static string NormalizeOutputMode(string? mode) => (mode ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_') switch
    {
        "remote_play" => "remote_play",
        "titan" or "titan_two" or "titan2" => "titan2",
        "makcu" or "makcu_ps5" => "makcu_ps5",
        "makcu_xbox" => "makcu_xbox",
        _ => "virtual_controller",
    };

    /// <summary>
    /// Only "xbox", trimmed and case-insensitive, stays xbox; null and every other value become
    /// "playstation".
    /// </summary>
    private static string NormalizeRemotePlayPlatform(string? platform) =>
        !string.Equals(platform?.Trim(), "xbox", StringComparison.OrdinalIgnoreCase) ? "playstation" : "xbox";

    private void SetRemotePlayPlatformUi()
    {
        // After these two steps the platform is always "playstation", the PlayStation button is
        // marked selected and the Xbox button is disabled.
        _remotePlayPlatform = NormalizeRemotePlayPlatform(_remotePlayPlatform);
        if (_remotePlayPlatform == "xbox") _remotePlayPlatform = "playstation";
        SetSelectedButton(PlayStationPlatformButton, true);
        XboxPlatformButton.IsEnabled = false;
    }

    private async void RefreshControllers_Click(object sender, RoutedEventArgs e)
    {
        await RefreshControllersAsync();
    }

    /// <summary>
    /// Shows a "Scanning…" placeholder while detection runs, then replaces it with one row per
    /// controller or a single "none detected" message.
    /// </summary>
    private async Task RefreshControllersAsync()
    {
        ControllersHost.Children.Clear();
        ControllersHost.Children.Add(new TextBlock
        {
            Text = "Scanning…",
            Foreground = (Brush)FindResource("MutedBrush"),
            FontSize = 10
        });
        var names = await ControllerDetector.DetectAsync();
        ControllersHost.Children.Clear();
        if (names.Count == 0)
        {
            ControllersHost.Children.Add(new TextBlock
            {
                Text = "No game controller detected",
                Foreground = (Brush)FindResource("MutedBrush"),
                FontSize = 10
            });
        }
        else
        {
            foreach (var name in names)
            {
                // Each row is a green dot followed by the name, trimmed with an ellipsis beyond
                // 245 units.
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                row.Children.Add(new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Fill = (Brush)FindResource("SuccessBrush"),
                    Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                row.Children.Add(new TextBlock
                {
                    Text = name,
                    FontSize = 10.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 245,
                });
                ControllersHost.Children.Add(row);
            }
        }
        // The same detection result also feeds the Remote Play input controller combo.
        PopulateRemotePlayControllerCombo(names);
    }

    private void PopulateRemotePlayControllerCombo(IReadOnlyList<string> controllers)
    {
        // The previous busy value is restored afterwards, so a caller that is already busy, such
        // as RefreshRemotePlayUiAsync, stays busy.
        var prev = _remotePlayUiBusy;
        _remotePlayUiBusy = true;
        try
        {
            var current = RemotePlayControllerCombo.SelectedItem as string;
            // The saved controller name is preferred; the current selection is only the default
            // used when no name is saved.
            var saved = GetStateString("remote_play_controller_name", current ?? string.Empty);
            RemotePlayControllerCombo.ItemsSource = controllers;
            // Falls back to the first controller when the saved name is no longer present.
            RemotePlayControllerCombo.SelectedItem = controllers.FirstOrDefault(name =>
                string.Equals(name, saved, StringComparison.OrdinalIgnoreCase))
                ?? controllers.FirstOrDefault();
        }
        finally
        {
            _remotePlayUiBusy = prev;
        }
    }

    private async Task RefreshRemotePlayUiAsync(bool discover = false)
    {
        // Does nothing before authentication.
        if (!_authenticated) return;
        _remotePlayUiBusy = true;
        try
        {
            // Discovery runs only for PlayStation and only when requested; a failure is logged at
            // most once per 5 seconds and the refresh continues with already known consoles.
            if (_remotePlayPlatform == "playstation" && discover)
            {
                try
                {
                    RemotePlayStatusText.Text = "Discovering…";
                    await _remotePlay.DiscoverPlayStationAsync();
                }
                catch (Exception ex)
                {
                    AppendUiLogOncePer("remote_play_discovery", $"Remote Play discovery: {ex.Message}", TimeSpan.FromSeconds(5));
                }
            }

            var consoles = _remotePlay.KnownConsoles;
            var accounts = _remotePlay.Accounts;
            // Saved ids take precedence; the service's current selection is the default when
            // nothing is saved.
            var wantedConsole = GetStateString("remote_play_console_id", _remotePlay.SelectedConsoleId);
            var wantedAccount = GetStateString("remote_play_account_id", _remotePlay.SelectedAccountId);
            RemotePlayConsoleCombo.ItemsSource = consoles;
            RemotePlayConsoleCombo.SelectedItem = consoles.FirstOrDefault(c => string.Equals(c.HostId, wantedConsole, StringComparison.OrdinalIgnoreCase))
                ?? consoles.FirstOrDefault();
            RemotePlayAccountCombo.ItemsSource = accounts;
            RemotePlayAccountCombo.SelectedItem = accounts.FirstOrDefault(a => string.Equals(a.Id, wantedAccount, StringComparison.OrdinalIgnoreCase))
                ?? accounts.FirstOrDefault();
            // Runs after both combos are set because it reads their selected console and account.
            await SyncSelectedRemotePlayRegistrationAsync();

            var outputs = RemotePlayService.EnumerateOutputDevices();
            RemotePlaySoundDeviceCombo.ItemsSource = outputs;
            // Audio devices are matched by id, with "default" used when nothing is saved, falling
            // back to the first device.
            var outputId = GetStateString("remote_play_audio_device_id", "default");
            RemotePlaySoundDeviceCombo.SelectedItem = outputs.FirstOrDefault(d => string.Equals(d.Id, outputId, StringComparison.OrdinalIgnoreCase))
                ?? outputs.FirstOrDefault();

            var inputs = RemotePlayService.EnumerateInputDevices();
            RemotePlayMicDeviceCombo.ItemsSource = inputs;
            var inputId = GetStateString("remote_play_microphone_device_id", "default");
            RemotePlayMicDeviceCombo.SelectedItem = inputs.FirstOrDefault(d => string.Equals(d.Id, inputId, StringComparison.OrdinalIgnoreCase))
                ?? inputs.FirstOrDefault();
            RemotePlaySoundToggle.IsChecked = GetStateBool("remote_play_audio_enabled", false);
            RemotePlayMicToggle.IsChecked = GetStateBool("remote_play_microphone_enabled", false);
            SyncRemotePlayOutputSoundToPreview();
            // Device pickers are enabled only when their matching toggle is on.
            RemotePlaySoundDeviceCombo.IsEnabled = RemotePlaySoundToggle.IsChecked == true;
            RemotePlayMicDeviceCombo.IsEnabled = RemotePlayMicToggle.IsChecked == true;
            // Controller detection runs only when the combo has never been filled.
            if (RemotePlayControllerCombo.Items.Count == 0)
                PopulateRemotePlayControllerCombo(await ControllerDetector.DetectAsync());
            SetRemotePlayPlatformUi();
            UpdateRemotePlayStatusUi();
            // With a console selected, the selection is recorded in the service and persisted
            // along with a fixed controller port of 29743.
            if (RemotePlayConsoleCombo.SelectedItem is RemotePlayConsoleInfo console)
            {
                _remotePlay.RememberSelection(_remotePlayPlatform, console.HostId, (RemotePlayAccountCombo.SelectedItem as RemotePlayAccountInfo)?.Id);
                await SavePatchAsync(new Dictionary<string, object?>
                {
                    ["remote_play_platform"] = _remotePlayPlatform,
                    ["remote_play_console_id"] = console.HostId,
                    ["remote_play_console_name"] = console.Name,
                    ["remote_play_console_ip"] = console.IpAddress,
                    ["remote_play_controller_port"] = 29743,
                });
            }
        }
        finally
        {
            // The finally always sets the flag to false rather than restoring a previous value, so
            // callers holding the flag see it cleared once this returns.
            _remotePlayUiBusy = false;
            UpdateRemotePlayStatusUi();
        }
    }

    private async Task SyncSelectedRemotePlayRegistrationAsync()
    {
        // Needs PlayStation, a project root, and both a console and an account selected; otherwise
        // it returns without syncing.
        if (_remotePlayPlatform != "playstation" || string.IsNullOrWhiteSpace(_api.ProjectRoot)) return;
        if (RemotePlayConsoleCombo.SelectedItem is not RemotePlayConsoleInfo console) return;
        if (RemotePlayAccountCombo.SelectedItem is not RemotePlayAccountInfo account) return;
        try
        {
            await _remotePlay.SyncRegistrationStateAsync(_api.ProjectRoot, console, account);
        }
        catch (Exception ex)
        {
            // Sync errors are logged at most once per 5 seconds and not rethrown, so selection
            // handlers continue to update the status.
            AppendUiLogOncePer("remote_play_registration_status", $"Remote Play registration status: {ex.Message}", TimeSpan.FromSeconds(5));
        }
    }

    private void UpdateRemotePlayStatusUi()
    {
        // Returns until the Remote Play panel exists, since everything below writes to its
        // controls.
        if (RemotePlayPanel is null) return;
        // Host and engine checks both require a project root. The label reads ready when the
        // engine exists, not built when only the host exists, and not installed otherwise.
        var installed = _api.ProjectRoot.Length > 0 && _remotePlay.IsHostAvailable(_api.ProjectRoot);
        var available = _api.ProjectRoot.Length > 0 && _remotePlay.IsEngineAvailable(_api.ProjectRoot);
        RemotePlayEngineText.Text = available
            ? "Remote Play ready"
            : installed ? "Remote Play core not built" : "Remote Play host not installed";
        var status = _remotePlay.ConnectionStatus;
        if (_remotePlay.IsConnected) status = "Connected";
        // While busy and disconnected, a plain "Disconnected" status is shown as "Working…"
        // instead.
        if (_remotePlayUiBusy && !_remotePlay.IsConnected && string.Equals(status, "Disconnected", StringComparison.OrdinalIgnoreCase))
            status = "Working…";
        RemotePlayStatusText.Text = status;
        // The dot is green when connected and accent-coloured for statuses containing "ing" or
        // "Working", such as "Discovering…"; otherwise it is muted.
        RemotePlayStatusDot.Fill = (Brush)FindResource(
            _remotePlay.IsConnected ? "SuccessBrush" :
            (status.Contains("ing", StringComparison.OrdinalIgnoreCase) || status.Contains("Working", StringComparison.OrdinalIgnoreCase))
                ? "AccentBrush" : "MutedBrush");
        RemotePlayConnectButton.Content = _remotePlay.IsConnected ? "Disconnect" : "Connect";

        var console = RemotePlayConsoleCombo.SelectedItem as RemotePlayConsoleInfo;
        var account = RemotePlayAccountCombo.SelectedItem as RemotePlayAccountInfo;
        if (console is null)
        {
            RemotePlayConsoleDetailsText.Text = "No PlayStation found. Make sure the PS5 is on or in Rest Mode and on the same network.";
        }
        else
        {
            // Without an account, the console's general Registered flag is shown; with one,
            // registration is checked for that account's id.
            var registered = account is null
                ? (console.Registered ? "Registered" : "Not registered")
                : (console.IsRegisteredFor(account.Id) ? $"Registered • {account.DisplayName}" : $"Not registered • {account.DisplayName}");
            var controller = RemotePlayControllerCombo.SelectedItem as string;
            var inputLabel = string.IsNullOrWhiteSpace(controller) ? "No input controller" : controller;
            RemotePlayConsoleDetailsText.Text = $"{console.Name} • {console.IpAddress} • {console.State} • {registered}\nInput: {inputLabel}";
        }

        // Registration counts only when both a console and an account are selected and that pair
        // is registered; the Register button then acts as Remove.
        var registeredForSelectedConsole = console is not null && account is not null && console.IsRegisteredFor(account.Id);
        RemotePlayRegistrationStatusText.Text = registeredForSelectedConsole ? "Registered" : "Not registered";
        RemotePlayRegistrationStatusText.Foreground = (Brush)FindResource(registeredForSelectedConsole ? "SuccessBrush" : "MutedBrush");
        RemotePlayRegistrationStatusDot.Fill = (Brush)FindResource(registeredForSelectedConsole ? "SuccessBrush" : "MutedBrush");
        RemotePlayRegisterButton.Content = registeredForSelectedConsole ? "Remove" : "Register";
        RemotePlayRegisterButton.ToolTip = registeredForSelectedConsole
            ? "Remove the saved Remote Play registration for this console and PSN account"
            : "Automatically register this console with the selected PSN account";
        // Register and account changes are blocked while busy or connected. Connect stays enabled
        // while connected so it can disconnect.
        RemotePlayRegisterButton.IsEnabled = !_remotePlayUiBusy && !_remotePlay.IsConnected && available && console is not null && account is not null;
        RemotePlayAddAccountButton.IsEnabled = !_remotePlayUiBusy && !_remotePlay.IsConnected && installed;
        RemotePlayRemoveAccountButton.IsEnabled = !_remotePlayUiBusy && !_remotePlay.IsConnected && account is not null;
        RemotePlayConnectButton.IsEnabled = !_remotePlayUiBusy && available && console is not null && account is not null;
        RemotePlaySoundDeviceCombo.IsEnabled = !_remotePlayUiBusy && RemotePlaySoundToggle.IsChecked == true;
        RemotePlayMicDeviceCombo.IsEnabled = !_remotePlayUiBusy && RemotePlayMicToggle.IsChecked == true;
    }

    private async void RemotePlayRefreshConsoles_Click(object sender, RoutedEventArgs e)
    {
        if (_remotePlayUiBusy) return;
        // The host must be running before discovery; when it fails to start, the user has already
        // been shown an error.
        if (!await EnsureRemotePlayHostForOperationAsync("refresh consoles")) return;
        await RefreshRemotePlayUiAsync(discover: true);
    }

    private void OutputSystemHelp_Click(object sender, RoutedEventArgs e)
    {
        var help = new OutputSystemHelpWindow { Owner = this };
        help.ShowDialog();
    }

    private void RemotePlayHelp_Click(object sender, RoutedEventArgs e)
    {
        var help = new RemotePlayHelpWindow { Owner = this };
        help.ShowDialog();
    }

    /// <summary>
    /// Turns a host start failure into false after logging it, showing a dialog and refreshing the
    /// status, so callers can simply return.
    /// </summary>
    private async Task<bool> EnsureRemotePlayHostForOperationAsync(string operation)
    {
        try
        {
            await _remotePlay.EnsureHostRunningAsync(_api.ProjectRoot);
            return true;
        }
        catch (Exception ex)
        {
            AppendUiLog($"Remote Play host could not start for {operation}: {ex.Message}");
            ThemedMessageWindow.ShowError(this, "Remote Play", ex.Message);
            UpdateRemotePlayStatusUi();
            return false;
        }
    }

    private async void RemotePlayConsoleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only to user changes with an actual console selected.
        if (_loading || _remotePlayUiBusy || RemotePlayConsoleCombo.SelectedItem is not RemotePlayConsoleInfo console) return;
        var account = RemotePlayAccountCombo.SelectedItem as RemotePlayAccountInfo;
        // The console is remembered with the current account id, which may be null.
        _remotePlay.RememberSelection(_remotePlayPlatform, console.HostId, account?.Id);
        await SavePatchAsync(new Dictionary<string, object?>
        {
            ["remote_play_console_id"] = console.HostId,
            ["remote_play_console_name"] = console.Name,
            ["remote_play_console_ip"] = console.IpAddress,
        });
        // Registration is re-read for the new console before the status is redrawn.
        await SyncSelectedRemotePlayRegistrationAsync();
        UpdateRemotePlayStatusUi();
    }

    private async void RemotePlayAccountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _remotePlayUiBusy) return;
        var account = RemotePlayAccountCombo.SelectedItem as RemotePlayAccountInfo;
        // Here platform and console are passed as null, and a missing account is passed as an
        // empty string.
        _remotePlay.RememberSelection(null, null, account?.Id ?? string.Empty);
        await SavePatchAsync(new Dictionary<string, object?>
        {
            ["remote_play_account_id"] = account?.Id ?? string.Empty,
            ["remote_play_account_name"] = account?.DisplayName ?? string.Empty,
        });
        // The empty id is also saved, so the stored account is cleared when nothing is selected.
        await SyncSelectedRemotePlayRegistrationAsync();
        UpdateRemotePlayStatusUi();
    }

    private async void RemotePlayAddAccount_Click(object sender, RoutedEventArgs e)
    {
        if (_remotePlayUiBusy) return;
        // The host is started before the busy flag is raised, so a start failure leaves the flag
        // untouched.
        if (!await EnsureRemotePlayHostForOperationAsync("add account")) return;
        _remotePlayUiBusy = true;
        UpdateRemotePlayStatusUi();
        try
        {
            // The service performs the account login; an exception skips saving and goes to the
            // error dialog.
            var account = await _remotePlay.AddAccountAsync(_api.ProjectRoot);
            // Saving the new account id first lets the following refresh select it from state.
            await SavePatchAsync(new Dictionary<string, object?>
            {
                ["remote_play_account_id"] = account.Id,
                ["remote_play_account_name"] = account.DisplayName,
            });
            // Discovery is skipped; the refresh's own finally already clears the busy flag before
            // the log line below.
            await RefreshRemotePlayUiAsync(discover: false);
            AppendUiLog($"Remote Play account added: {account.DisplayName}.");
        }
        catch (Exception ex)
        {
            ThemedMessageWindow.ShowError(this, "Remote Play account", ex.Message);
            AppendUiLog($"Remote Play account login failed: {ex.Message}");
        }
        finally
        {
            // Ensures the flag is cleared and the buttons re-enabled even when login fails.
            _remotePlayUiBusy = false;
            UpdateRemotePlayStatusUi();
        }
    }

}
