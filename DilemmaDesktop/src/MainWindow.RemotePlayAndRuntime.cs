using DilemmaDesktop.Services;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace DilemmaDesktop;

public partial class MainWindow
{
    private async void RemotePlayRemoveAccount_Click(object sender, RoutedEventArgs e)
    {
        // The busy flag blocks re-entry. These async void handlers return to the dispatcher at
        // each await, so further clicks could otherwise start a second operation.
        if (_remotePlayUiBusy || RemotePlayAccountCombo.SelectedItem is not RemotePlayAccountInfo account)
        {
            return;
        }

        if (!ThemedMessageWindow.ShowQuestion(this, "Remove Remote Play account", $"Remove {account.DisplayName} from Dilemma?"))
        {
            return;
        }

        _remotePlayUiBusy = true;
        UpdateRemotePlayStatusUi();

        try
        {
            // The saved account fields are cleared only after removal succeeds; on failure the
            // settings are left as they were.
            await _remotePlay.RemoveAccountAsync(_api.ProjectRoot, account.Id);
            await SavePatchAsync(new Dictionary<string, object?>
            {
                ["remote_play_account_id"] = string.Empty,
                ["remote_play_account_name"] = string.Empty
            });
            await RefreshRemotePlayUiAsync();
        }
        catch (Exception ex)
        {
            ThemedMessageWindow.ShowError(this, "Remove Remote Play account", ex.Message);
        }
        finally
        {
            _remotePlayUiBusy = false;
            UpdateRemotePlayStatusUi();
        }
    }

    private async void RemotePlayRegister_Click(object sender, RoutedEventArgs e)
    {
        if (_remotePlayUiBusy
            || RemotePlayConsoleCombo.SelectedItem is not RemotePlayConsoleInfo console
            || RemotePlayAccountCombo.SelectedItem is not RemotePlayAccountInfo account)
        {
            return;
        }

        // The same button toggles: a console already registered for this account is unregistered
        // instead.
        if (console.IsRegisteredFor(account.Id))
        {
            await RemoveRemotePlayRegistrationAsync(console, account);
            return;
        }

        await RegisterRemotePlayConsoleAsync(console, account, true);
    }

    private async Task RemoveRemotePlayRegistrationAsync(RemotePlayConsoleInfo console, RemotePlayAccountInfo account)
    {
        if (!ThemedMessageWindow.ShowQuestion(
            this,
            "Remove Remote Play registration",
            $"Remove the saved Remote Play registration for {console.Name}?\n\nYour PSN account ({account.DisplayName}) will stay signed in."))
        {
            return;
        }

        // The confirmation and host check come before the busy flag is set, so declining leaves
        // the UI untouched.
        if (!await EnsureRemotePlayHostForOperationAsync("remove console registration"))
        {
            return;
        }

        _remotePlayUiBusy = true;
        UpdateRemotePlayStatusUi();

        try
        {
            await _remotePlay.RemoveRegistrationAsync(_api.ProjectRoot, console, account);
            await RefreshRemotePlayUiAsync();
            AppendUiLog($"Removed Remote Play registration for {console.Name} ({account.DisplayName}).");
        }
        catch (Exception ex)
        {
            ThemedMessageWindow.ShowError(this, "Remove Remote Play registration", ex.Message);
            AppendUiLog("Remote Play registration removal failed: " + ex.Message);
        }
        finally
        {
            _remotePlayUiBusy = false;
            UpdateRemotePlayStatusUi();
        }
    }

    private async Task<bool> RegisterRemotePlayConsoleAsync(
        RemotePlayConsoleInfo console,
        RemotePlayAccountInfo account,
        bool showErrors)
    {
        if (!await EnsureRemotePlayHostForOperationAsync("register console"))
        {
            return false;
        }

        _remotePlayUiBusy = true;
        RemotePlayStatusText.Text = "Registering…";
        UpdateRemotePlayStatusUi();

        try
        {
            var registered = await _remotePlay.RegisterConsoleAsync(_api.ProjectRoot, console, account);
            // Settings are saved only after registration succeeds, using the host ID, name and IP
            // that the registration returned.
            await SavePatchAsync(new Dictionary<string, object?>
            {
                ["remote_play_console_id"] = registered.HostId,
                ["remote_play_console_name"] = registered.Name,
                ["remote_play_console_ip"] = registered.IpAddress,
                ["remote_play_account_id"] = account.Id,
                ["remote_play_account_name"] = account.DisplayName
            });
            await RefreshRemotePlayUiAsync();
            AppendUiLog($"Registered {registered.Name} for {account.DisplayName}.");
            return true;
        }
        catch (Exception ex)
        {
            // With showErrors off, the failure is still logged; only the dialog is suppressed.
            if (showErrors)
            {
                ThemedMessageWindow.ShowError(this, "Remote Play registration", ex.Message);
            }
            AppendUiLog("Remote Play registration failed: " + ex.Message);
            return false;
        }
        finally
        {
            _remotePlayUiBusy = false;
            UpdateRemotePlayStatusUi();
        }
    }

    private async void RemotePlayConnect_Click(object sender, RoutedEventArgs e)
    {
        if (_remotePlayUiBusy) return;
        if (_remotePlay.IsConnected)
        {
            _remotePlayUiBusy = true;
            UpdateRemotePlayStatusUi();
            try
            {
                await _remotePlay.DisconnectAsync();
                AppendUiLog("Remote Play disconnected.");
            }
            catch (Exception ex)
            {
                ThemedMessageWindow.ShowError(this, "Remote Play", ex.Message);
                AppendUiLog("Remote Play disconnect failed: " + ex.Message);
            }
            finally
            {
                _remotePlayUiBusy = false;
                UpdateRemotePlayStatusUi();
            }
            return;
        }
        await ConnectRemotePlayAsync(true);
    }

    private async Task<bool> ConnectRemotePlayAsync(bool showErrors)
    {
        // Already connected counts as success, and nothing is saved again.
        if (_remotePlay.IsConnected) return true;
        // Any platform other than "playstation" is refused before touching the account or console.
        if (_remotePlayPlatform != "playstation")
        {
            if (showErrors) ThemedMessageWindow.ShowInfo(this, "Xbox Remote Play", "Xbox Remote Play is visible for the final layout but disabled until it can be tested on Xbox hardware.");
            return false;
        }
        if (RemotePlayAccountCombo.SelectedItem is not RemotePlayAccountInfo account)
        {
            if (showErrors) ThemedMessageWindow.ShowInfo(this, "Remote Play", "Add and select a PlayStation account first.");
            return false;
        }
        if (RemotePlayConsoleCombo.SelectedItem is not RemotePlayConsoleInfo console)
        {
            if (showErrors) ThemedMessageWindow.ShowInfo(this, "Remote Play", "No PS5 is selected. Refresh consoles and select your PS5.");
            return false;
        }

        _remotePlayUiBusy = true;
        RemotePlayStatusText.Text = "Connecting…";
        UpdateRemotePlayStatusUi();
        try
        {
            if (!console.IsRegisteredFor(account.Id))
            {
                // The console is replaced by the registration result so the values saved below
                // come from it.
                console = await _remotePlay.RegisterConsoleAsync(_api.ProjectRoot, console, account);
                AppendUiLog($"Remote Play auto-registration completed for {console.Name}.");
            }

            var soundEnabled = RemotePlaySoundToggle.IsChecked == true;
            var micEnabled = RemotePlayMicToggle.IsChecked == true;
            var soundDevice = RemotePlaySoundDeviceCombo.SelectedItem as AudioDeviceInfo;
            var micDevice = RemotePlayMicDeviceCombo.SelectedItem as AudioDeviceInfo;
            await _remotePlay.ConnectAsync(_api.ProjectRoot, console, account, soundEnabled, soundDevice, micEnabled, micDevice);
            // Saved only after the connection succeeds. When no device is selected, the id
            // "default" and a default name are stored.
            await SavePatchAsync(new Dictionary<string, object?>
            {
                ["remote_play_platform"] = "playstation",
                ["remote_play_console_id"] = console.HostId,
                ["remote_play_console_name"] = console.Name,
                ["remote_play_console_ip"] = console.IpAddress,
                ["remote_play_account_id"] = account.Id,
                ["remote_play_account_name"] = account.DisplayName,
                ["remote_play_controller_name"] = RemotePlayControllerCombo.SelectedItem as string ?? string.Empty,
                ["remote_play_audio_enabled"] = soundEnabled,
                ["remote_play_audio_device_id"] = soundDevice?.Id ?? "default",
                ["remote_play_audio_device_name"] = soundDevice?.Name ?? "Default Windows Output",
                ["remote_play_microphone_enabled"] = micEnabled,
                ["remote_play_microphone_device_id"] = micDevice?.Id ?? "default",
                ["remote_play_microphone_device_name"] = micDevice?.Name ?? "Default Windows Input",
                ["remote_play_controller_port"] = 29743
            });
            AppendUiLog($"Remote Play connected to {console.Name}.");
            return true;
        }
        catch (Exception ex)
        {
            if (showErrors) ThemedMessageWindow.ShowError(this, "Remote Play connection", ex.Message);
            AppendUiLog("Remote Play connection failed: " + ex.Message);
            return false;
        }
        finally
        {
            _remotePlayUiBusy = false;
            UpdateRemotePlayStatusUi();
        }
    }

    private async void RemotePlayControllerCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skipped while loading or busy, so selections changed by code rather than by the user are
        // not saved.
        if (_loading || _remotePlayUiBusy) return;
        await SavePatchAsync(new Dictionary<string, object?> { ["remote_play_controller_name"] = RemotePlayControllerCombo.SelectedItem as string ?? string.Empty });
        UpdateRemotePlayStatusUi();
    }

    private async void RemotePlayRefreshControllers_Click(object sender, RoutedEventArgs e) => await RefreshControllersAsync();

    private async void RemotePlayAudioToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || _remotePlayUiBusy) return;
        // Only the sound toggle syncs the preview; the microphone toggle does not.
        if (sender == RemotePlaySoundToggle)
        {
            SyncRemotePlayOutputSoundToPreview();
        }
        // Each device picker is usable only while its toggle is on.
        RemotePlaySoundDeviceCombo.IsEnabled = RemotePlaySoundToggle.IsChecked == true;
        RemotePlayMicDeviceCombo.IsEnabled = RemotePlayMicToggle.IsChecked == true;
        await SavePatchAsync(new Dictionary<string, object?>
        {
            ["remote_play_audio_enabled"] = RemotePlaySoundToggle.IsChecked == true,
            ["remote_play_microphone_enabled"] = RemotePlayMicToggle.IsChecked == true
        });
        await ApplyRemotePlayAudioSettingsAsync();
    }

    private async void RemotePlaySoundDeviceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A cleared selection returns early and leaves the saved device unchanged.
        if (_loading || _remotePlayUiBusy || RemotePlaySoundDeviceCombo.SelectedItem is not AudioDeviceInfo device) return;
        await SavePatchAsync(new Dictionary<string, object?>
        {
            ["remote_play_audio_device_id"] = device.Id,
            ["remote_play_audio_device_name"] = device.Name
        });
        await ApplyRemotePlayAudioSettingsAsync();
    }

    private async void RemotePlayMicDeviceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || _remotePlayUiBusy || RemotePlayMicDeviceCombo.SelectedItem is not AudioDeviceInfo device) return;
        await SavePatchAsync(new Dictionary<string, object?>
        {
            ["remote_play_microphone_device_id"] = device.Id,
            ["remote_play_microphone_device_name"] = device.Name
        });
        await ApplyRemotePlayAudioSettingsAsync();
    }

    private async Task ApplyRemotePlayAudioSettingsAsync()
    {
        // When not connected, changes are only saved. ConnectRemotePlayAsync reads the toggles and
        // pickers on the next connect.
        if (!_remotePlay.IsConnected) return;
        try
        {
            await _remotePlay.UpdateAudioSettingsAsync(
                RemotePlaySoundToggle.IsChecked == true,
                RemotePlaySoundDeviceCombo.SelectedItem as AudioDeviceInfo,
                RemotePlayMicToggle.IsChecked == true,
                RemotePlayMicDeviceCombo.SelectedItem as AudioDeviceInfo);
        }
        catch (Exception ex)
        {
            // Logged at most once per 2 seconds, because toggles and pickers can fire in quick
            // succession.
            AppendUiLogOncePer("remote_play_audio_live_update", "Remote Play audio setting update: " + ex.Message, TimeSpan.FromSeconds(2));
        }
    }


    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        LaunchButton.IsEnabled = false;
        _runtimeActionInProgress = true;
        try
        {
            if (_setupMode == "remote_play")
            {
                // Controllers are refreshed once when none is selected; launching fails if there
                // is still none.
                if (RemotePlayControllerCombo.SelectedItem is not string)
                {
                    await RefreshControllersAsync();
                    if (RemotePlayControllerCombo.SelectedItem is not string) throw new InvalidOperationException("Select a physical controller for Remote Play input before launching the script.");
                }
                var connected = await ConnectRemotePlayAsync(true);
                // Returning here still runs finally, which refreshes status and re-enables Launch.
                if (!connected)
                {
                    return;
                }
            }
            if (_setupMode is "makcu_ps5" or "makcu_xbox") await EnsureMakcuFirmwareModeAsync();
            _runtimeLogAtLineStart = true;
            AppendUiLog($"Launching Dilemma using {ModeLabel(_setupMode)}…");
            using var launchResult = await _api.LaunchAsync();
            _controllerVisualizerTimer.Start();
            UpdateControllerVisualizer();
            await Task.Delay(200);
        }
        catch (Exception ex) { AppendUiLog("Launch failed: " + ex.Message); }
        finally
        {
            _runtimeActionInProgress = false;
            await RefreshStatusAsync();
            // Set after the refresh so it reflects the running state that the refresh just read.
            LaunchButton.IsEnabled = !_runtimeRunning;
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Stop is enabled again only by the status refresh, according to the running state.
        StopButton.IsEnabled = false;
        _runtimeActionInProgress = true;
        try { using var stopResult = await _api.StopAsync(); AppendUiLog("Script stopped."); }
        catch (Exception ex) { AppendUiLog("Stop failed: " + ex.Message); }
        finally
        {
            _runtimeActionInProgress = false;
            await RefreshStatusAsync();
        }
    }

    private async void Syncer_Click(object sender, RoutedEventArgs e)
    {
        if (_syncerHeaderButton != null)
        {
            _syncerHeaderButton.IsEnabled = false;
        }

        _runtimeActionInProgress = true;
        try
        {
            if (_syncerRunning)
            {
                using var stopResult = await _api.SyncerStopAsync();
                AppendUiLog("Syncer stopped.");
            }
            else
            {
                // Clearing the remembered errors means any that are still present from the last
                // session are logged again after this start.
                _activeSyncerErrors.Clear();
                using var startResult = await _api.SyncerStartAsync(_syncerMode);
                AppendUiLog($"{SyncerModeLabel(_syncerMode)} started.");
            }
        }
        catch (Exception ex)
        {
            AppendUiLog("Syncer action failed: " + ex.Message);
        }
        finally
        {
            _runtimeActionInProgress = false;
            if (_syncerHeaderButton != null)
            {
                _syncerHeaderButton.IsEnabled = true;
            }
            await RefreshStatusAsync();
        }
    }

    private async Task RefreshStatusAsync()
    {
        // Skipped while a launch, stop or syncer action runs, so a poll does not rewrite button
        // states mid-action. Those handlers call this again in their finally blocks after clearing
        // the flag.
        if (!_authenticated || _runtimeActionInProgress) return;
        // Any failure here, including the syncer status call, marks the runtime as having an
        // issue. The message is logged at most once per 5 seconds so a failing poll does not flood
        // the log.
        try
        {
            using var status = await _api.GetStatusAsync();
            var root = status.RootElement;

            var wasRuntimeRunning = _runtimeRunning;
            _runtimeRunning = GetBool(root, "running");
            // The media runtime is refreshed only when the running state changes, not on every
            // poll.
            if (wasRuntimeRunning != _runtimeRunning) RefreshMediaRuntime(_runtimeRunning);
            UpdatePreviewSelectorUi();

            var mode = GetString(root, "mode", _setupMode);
            LaunchButton.IsEnabled = !_runtimeRunning;
            StopButton.IsEnabled = _runtimeRunning;
            OutputModeCombo.IsEnabled = !_runtimeRunning;
            SyncMakcuUi();
            BackendStateText.Text = _runtimeRunning ? $"Running • {ModeLabel(mode)}" : "Native runtime ready";
            UpdateRemotePlayStatusUi();

            // A stopped runtime resets the active workout so its button no longer shows as active.
            if (!_runtimeRunning) { _activeWorkout = "none"; }
            UpdateWorkoutButtons();
            UpdateControllerVisualizer();

            using var syncerStatus = await _api.GetSyncerStatusAsync();
            var syncerRoot = syncerStatus.RootElement;
            _syncerRunning = GetBool(syncerRoot, "running");
            _ = GetString(syncerRoot, "mode", _syncerMode);
            UpdateSyncerHeaderButton();
            UpdateSyncerLiveStatus(syncerRoot);
        }
        catch (Exception ex) { BackendStateText.Text = "Runtime issue"; AppendUiLogOncePer("status", "Status refresh failed: " + ex.Message, TimeSpan.FromSeconds(5)); }
    }


    private void UpdateSyncerLiveStatus(System.Text.Json.JsonElement root)
    {
        // If the live status panel was not built, the whole update is skipped, including error
        // logging.
        if (_syncerLiveStatusValue == null)
        {
            return;
        }

        var running = GetBool(root, "running");
        // While stopped, the configured mode decides which panel shows, not the mode the worker
        // reports.
        var activeMode = NormalizeSyncerMode(running ? GetString(root, "mode", _syncerMode) : _syncerMode);
        var legacyMode = activeMode == "legacy";
        var marcMode = activeMode == "marc";

        System.Text.Json.JsonElement game = default;
        var gameParsed = root.ValueKind == System.Text.Json.JsonValueKind.Object
            && root.TryGetProperty("game", out game)
            && game.ValueKind == System.Text.Json.JsonValueKind.Object;
        // Game details count as active only while the syncer runs and the game section is an
        // object with active set.
        var gameActive = running && gameParsed && GetBool(game, "active");

        System.Text.Json.JsonElement legacy = default;
        var legacyParsed = root.ValueKind == System.Text.Json.JsonValueKind.Object
            && root.TryGetProperty("legacy", out legacy)
            && legacy.ValueKind == System.Text.Json.JsonValueKind.Object;
        // Either a desync flag or a shaping flag shows as fixing.
        var legacyDesync = running && legacyMode && legacyParsed && (GetBool(legacy, "desync") || GetBool(legacy, "shaping"));

        var workerPhase = GetString(root, "phase", string.Empty);
        var workerError = GetFirstNonEmptyString(root, "error", "last_error", "error_message", "detail");
        var legacyPhase = legacyParsed ? GetString(legacy, "phase", string.Empty) : string.Empty;
        var legacyError = legacyParsed ? GetFirstNonEmptyString(legacy, "error", "last_error", "error_message", "detail") : string.Empty;

        System.Text.Json.JsonElement marc = default;
        var marcParsed = root.ValueKind == System.Text.Json.JsonValueKind.Object
            && root.TryGetProperty("marc", out marc)
            && marc.ValueKind == System.Text.Json.JsonValueKind.Object;
        var marcLocked = running && marcMode && marcParsed && GetBool(marc, "locked");
        var marcPhase = marcParsed ? GetString(marc, "phase", string.Empty) : string.Empty;
        var marcError = marcParsed ? GetFirstNonEmptyString(marc, "error", "last_error", "error_message", "detail") : string.Empty;

        var workerErrored = IsErrorPhase(workerPhase) || !string.IsNullOrWhiteSpace(workerError);
        // Worker errors also count against the active mode, so the mode panel shows Error even
        // when only the top-level phase or error is set.
        var legacyErrored = legacyMode && (IsErrorPhase(legacyPhase) || !string.IsNullOrWhiteSpace(legacyError) || (activeMode == "legacy" && workerErrored));
        var marcErrored = marcMode && (IsErrorPhase(marcPhase) || !string.IsNullOrWhiteSpace(marcError) || (activeMode == "marc" && workerErrored));
        var anyError = workerErrored || legacyErrored || marcErrored;

        var statusText = "Stopped";
        // After normalization activeMode is always legacy or marc, so "Stopped" remains only when
        // not running and no error is reported.
        if (!running && anyError)
        {
            statusText = "Error";
        }
        else if (running && activeMode == "legacy")
        {
            statusText = legacyErrored || workerErrored ? "Error" : (legacyDesync ? "Fixing" : "Running");
        }
        else if (running && activeMode == "marc")
        {
            statusText = marcErrored || workerErrored ? "Error" : (marcLocked ? "Locked" : "Searching");
        }

        _syncerLiveStatusValue.Text = statusText;
        // Precedence: any error wins, then stopped, then a desync or an unlocked marc search, and
        // otherwise success.
        _syncerLiveStatusValue.Foreground = (System.Windows.Media.Brush)FindResource(
            anyError ? "DangerBrush" :
            !running ? "MutedBrush" :
            legacyDesync || (marcMode && !marcLocked) ? "AccentBrush" :
            "SuccessBrush");

        _syncerGamePresenceValue.Text = gameActive ? "Active" : "Inactive";
        _syncerGamePresenceValue.Foreground = (System.Windows.Media.Brush)FindResource(gameActive ? "SuccessBrush" : "MutedBrush");
        if (_syncerGameStatusDot != null)
        {
            _syncerGameStatusDot.Fill = (System.Windows.Media.Brush)FindResource(gameActive ? "SuccessBrush" : "MutedBrush");
        }

        // A missing or JSON-null players value shows as a dash.
        _syncerPlayersValue.Text = gameActive && game.TryGetProperty("players", out var players) && players.ValueKind is not System.Text.Json.JsonValueKind.Null and not System.Text.Json.JsonValueKind.Undefined
            ? AsString(players, "—")
            : "—";
        var ipText = gameActive ? GetString(game, "ip", "—") : "—";
        // An empty or whitespace IP also shows as a dash.
        _syncerGameIpValue.Text = string.IsNullOrWhiteSpace(ipText) ? "—" : ipText;

        // Outside legacy mode this reads "Stopped" even if there is an error. Within legacy mode,
        // Error outranks the stopped and no-game states.
        var desyncStatus = !legacyMode ? "Stopped" : legacyErrored ? "Error" : !running ? "Stopped" : !gameActive ? "No Game Active" : legacyDesync ? "Desync Detected - Fixing Now" : "No Desync - Stable";
        _syncerDesyncStatusValue.Text = desyncStatus;
        var desyncBrushKey = desyncStatus == "Error" ? "DangerBrush" : legacyDesync ? "WarningBrush" : (running && legacyMode && gameActive ? "SuccessBrush" : "MutedBrush");
        _syncerDesyncStatusValue.Foreground = (System.Windows.Media.Brush)FindResource(desyncBrushKey);
        if (_syncerDesyncStatusDot != null)
        {
            _syncerDesyncStatusDot.Fill = (System.Windows.Media.Brush)FindResource(desyncBrushKey);
        }

        _syncerAvgInValue.Text = gameParsed ? SyncerMsText(game, "avg_in_ms") : "— ms";
        _syncerAvgOutValue.Text = legacyParsed ? SyncerMsText(legacy, "avg_out_ms") : "— ms";
        _syncerOutDeltaValue.Text = legacyParsed ? SyncerMsText(legacy, "out_delta_ms") : "— ms";

        var marcStatus = !marcMode ? "Stopped" : marcErrored ? "Error" : !running ? "Stopped" : marcLocked ? "Locked" : "Searching";
        _syncerMarcStatusValue.Text = marcStatus;
        _syncerMarcStatusValue.Foreground = (System.Windows.Media.Brush)FindResource(
            marcStatus == "Locked" ? "SuccessBrush" :
            marcStatus == "Error" ? "DangerBrush" :
            marcStatus == "Searching" ? "AccentBrush" :
            "MutedBrush");
        _syncerMarcIntervalValue.Text = marcParsed ? SyncerMsText(marc, "interval_ms") : "— ms";
        _syncerMarcJitterValue.Text = marcParsed ? SyncerMsText(marc, "jitter_ms") : "— ms";
        _syncerMarcAverageValue.Text = marcParsed ? SyncerMsText(marc, "avg_ms") : "— ms";
        // Buffer depth is shown only while marc is running and reads 0 otherwise. The ms fields
        // differ: they show the reported values whenever their section parsed, even when stopped.
        _syncerMarcBufferValue.Text = running && marcMode && marcParsed && marc.TryGetProperty("buffer_depth", out var bufferDepth)
            ? AsString(bufferDepth, "0")
            : "0";
        _syncerMarcEffectiveDelayValue.Text = marcParsed ? SyncerMsText(marc, "effective_delay_ms") : "— ms";

        if (_syncerLegacyLivePanel != null)
        {
            _syncerLegacyLivePanel.Visibility = legacyMode ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_syncerMarcLivePanel != null)
        {
            _syncerMarcLivePanel.Visibility = marcMode ? Visibility.Visible : Visibility.Collapsed;
        }

        // Unparsed sections are passed as default elements, which AddSyncerError handles as
        // non-objects.
        ReportSyncerErrors(
            root,
            legacyParsed ? legacy : default,
            marcParsed ? marc : default,
            legacyMode,
            marcMode,
            legacyErrored,
            marcErrored,
            workerErrored);
    }

    /// <summary>
    /// The comparison ignores case; a null phase is not an error.
    /// </summary>
    private static bool IsErrorPhase(string? phase) =>
        string.Equals(phase, "error", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(phase, "failed", StringComparison.OrdinalIgnoreCase);

    private void ReportSyncerErrors(
        System.Text.Json.JsonElement root,
        System.Text.Json.JsonElement legacy,
        System.Text.Json.JsonElement marc,
        bool legacyActive,
        bool marcActive,
        bool legacyErrored,
        bool marcErrored,
        bool workerErrored)
    {
        var currentErrors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // First pass: each part flagged as errored adds its detail text, or a generic "reported an
        // error." line when it gives none.
        if (workerErrored)
        {
            AddSyncerError(currentErrors, "Syncer", root, requireDetail: false);
        }
        if (legacyActive && legacyErrored)
        {
            AddSyncerError(currentErrors, "Dynamic", legacy, requireDetail: false);
        }
        if (marcActive && marcErrored)
        {
            AddSyncerError(currentErrors, "Auto Delay (2K27)", marc, requireDetail: false);
        }

        // Second pass: any detail string is picked up even when no phase flagged an error. The set
        // ignores case, so if the first pass already added the same "label error: text" line it is
        // not added twice.
        AddSyncerError(currentErrors, "Syncer", root, requireDetail: true);
        if (legacyActive)
        {
            AddSyncerError(currentErrors, "Dynamic", legacy, requireDetail: true);
        }
        if (marcActive)
        {
            AddSyncerError(currentErrors, "Auto Delay (2K27)", marc, requireDetail: true);
        }

        // Only messages absent from the previous poll are logged, so an error that persists is
        // written once, not on every refresh.
        foreach (var error in currentErrors)
        {
            if (!_activeSyncerErrors.Contains(error))
            {
                AppendUiLog("[SYNCER] " + error);
            }
        }

        // The remembered set is replaced, not merged, so an error that clears and later returns is
        // logged again.
        _activeSyncerErrors.Clear();
        foreach (var error in currentErrors)
        {
            _activeSyncerErrors.Add(error);
        }
    }

    private static void AddSyncerError(HashSet<string> target, string label, System.Text.Json.JsonElement source, bool requireDetail)
    {
        // Unparsed sections arrive as default elements (ValueKind Undefined). These can only yield
        // the generic message, never a detail.
        if (source.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            if (!requireDetail)
            {
                target.Add(label + " reported an error.");
            }
            return;
        }

        var detail = GetFirstNonEmptyString(source, "error", "last_error", "error_message", "detail");
        if (!string.IsNullOrWhiteSpace(detail))
        {
            // Line breaks become spaces so each error is one log line and matches the same text
            // from the previous poll.
            var normalized = detail.Replace('\r', ' ').Replace('\n', ' ').Trim();
            target.Add(label + " error: " + normalized);
            return;
        }

        if (!requireDetail)
        {
            target.Add(label + " reported an error.");
        }
    }

    /// <summary>
    /// Keys are tried in the given order. Non-string and whitespace-only values are skipped, and
    /// the result is empty when none match. The source must be a JSON object, because
    /// TryGetProperty throws on other kinds.
    /// </summary>
    private static string GetFirstNonEmptyString(System.Text.Json.JsonElement source, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (source.TryGetProperty(key, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return string.Empty;
    }

    private static string NormalizeSyncerMode(string mode)
    {
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        // "both" is treated as "marc"; null, empty or any other value falls back to "legacy". E.g.
        // " Both " gives "marc" and "" gives "legacy".
        return normalized is "marc" or "both" ? "marc" : "legacy";
    }

    private static string SyncerModeLabel(string mode)
    {
        return NormalizeSyncerMode(mode) == "marc" ? "Auto Delay (2K27)" : "Dynamic";
    }

    private static string SyncerMsText(System.Text.Json.JsonElement section, string key)
    {
        if (section.ValueKind != System.Text.Json.JsonValueKind.Object || !section.TryGetProperty(key, out var value))
        {
            return "— ms";
        }

        // Missing, non-numeric, NaN or infinite values show as "— ms"; others round to two places,
        // e.g. 16.666 gives "16.67 ms".
        var number = AsDouble(value, double.NaN);
        if (!double.IsFinite(number))
        {
            return "— ms";
        }

        return $"{number:F2} ms";
    }
}
