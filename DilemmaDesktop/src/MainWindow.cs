/*
 * Drives the capture preview, the output log pane and the appearance settings of the main window.
 * A background loop started by StartPreviewWorker polls _previewReader, feeds the clip recorder,
 * and keeps only the newest frame in _latestPreviewFrame. It then posts at most one dispatcher
 * pump at a time, which copies that frame into a WriteableBitmap shared with the fullscreen
 * window. Runtime log text from _logTail goes through FilterRuntimeOutput (partial-line buffering
 * and syncer noise removal), then PrefixRuntimeOutput, then AppendScriptLog, which trims the box.
 * Theme and scale handlers update _uiSettings, apply it and persist it through UiSettingsStore,
 * and _loading makes combo handlers ignore selections set by code.
 */
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Windows.Input;
using DilemmaDesktop.Media;
using DilemmaDesktop.Models;
using DilemmaDesktop.NativeRuntime;
using DilemmaDesktop.NativeRuntime.Win32;
using DilemmaDesktop.Platform;
using DilemmaDesktop.Services;
using DilemmaDesktop.Windowing;
using NAudio.CoreAudioApi;

namespace DilemmaDesktop;

public partial class MainWindow
{
    /// <summary>
    /// Callable from any thread because the append is posted to the dispatcher at Background
    /// priority. Blank messages and calls made once dispatcher shutdown has begun are dropped, so
    /// nothing is queued on a dispatcher that is going away.
    /// </summary>
    private void QueueUiLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message) || Dispatcher.HasShutdownStarted)
            return;

        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => AppendUiLog(message));
    }

    /// <summary>
    /// Does nothing until signed in and while a runtime action is running; refreshSelection: false
    /// reloads values without resetting the current selection flag.
    /// </summary>
    private async Task RefreshLiveSettingsAsync()
    {
        if (!_authenticated || _runtimeActionInProgress)
            return;
        await LoadSettingsAsync(refreshSelection: false);
    }

    private void PreviewRateButton_Click(object sender, RoutedEventArgs e)
    {
        PreviewRatePopup.IsOpen = !PreviewRatePopup.IsOpen;
    }

    /// <summary>
    /// Each option's Tag is either "none" or an FPS number. A non-numeric tag becomes 60, and any
    /// number outside 15/30/45/60 is normalized to 60, so a tag of "20" also yields 60.
    /// </summary>
    private async void PreviewRateOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string tag)
            return;

        PreviewRatePopup.IsOpen = false;

        if (string.Equals(tag, "none", StringComparison.OrdinalIgnoreCase))
        {
            ApplyPreviewModeUi("none");
            await SaveSettingAsync("preview_mode", "none", immediate: true);
            AppendUiLog("Capture preview disabled.");
            return;
        }

        if (!int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedRate))
            selectedRate = 60;
        selectedRate = NormalizePreviewRefreshRate(selectedRate);

        // The rate is kept in three places: the persisted UI settings, the field the worker loop
        // reads, and the API object.
        _uiSettings.PreviewRefreshRate = selectedRate;
        // Volatile.Write because PreviewReaderLoopAsync reads this field on a thread-pool thread.
        Volatile.Write(ref _previewRefreshRate, selectedRate);
        _api.SetPreviewRefreshRate(selectedRate);
        UiSettingsStore.Save(_uiSettings);

        // Choosing a rate also turns the preview back on if it was set to "none".
        ApplyPreviewModeUi("show_pc");
        await SaveSettingAsync("preview_mode", "show_pc", immediate: true);
        AppendUiLog($"Capture preview set to {selectedRate} FPS.");
    }

    /// <summary>
    /// Only the "fuser" value is rewritten, to "show_pc", and saved back. Any other stored value is
    /// applied unchanged, and a missing value defaults to "show_pc".
    /// </summary>
    private async Task NormalizeLegacyPreviewModeAsync()
    {
        var mode = GetStateString("preview_mode", "show_pc");
        if (!string.Equals(mode, "fuser", StringComparison.OrdinalIgnoreCase))
        {
            ApplyPreviewModeUi(mode);
            return;
        }

        ApplyPreviewModeUi("show_pc");
        await SaveSettingAsync("preview_mode", "show_pc", immediate: true);
        AppendUiLog("Legacy Fuser preview setting migrated to the standard Dilemma preview.");
    }

    private void ApplyPreviewModeUi(string mode)
    {
        // Any mode other than "none", compared case-insensitively, counts as enabled.
        bool enabled = !string.Equals(mode, "none", StringComparison.OrdinalIgnoreCase);
        // Computed before the field is overwritten, so the worker starts only on an off-to-on
        // transition and repeated calls with the same mode do not restart it.
        bool changed = enabled != _previewEnabled;
        _previewEnabled = enabled;

        UpdatePreviewSelectorUi();

        if (!_previewEnabled)
        {
            // Stops the worker only if its task is still running.
            if (_previewWorkerTask is { IsCompleted: false })
                StopPreviewWorker();
            ShowPreviewDisabledState();
            return;
        }

        FullscreenPreviewButton.IsEnabled = true;
        PreviewPlaceholderTitle.Text = "Preview waiting for Dilemma";
        PreviewPlaceholderSubtitle.Text = "The image appears when Dilemma is running.";
        // The placeholder is shown only when no bitmap is displayed, so an existing last frame is
        // not covered.
        if (PreviewImage.Source is null)
            PreviewPlaceholder.Visibility = Visibility.Visible;

        // The worker is not started before sign-in and before the authenticated UI has been
        // initialized, even when the preview is enabled.
        if (changed && _authenticated && _authenticatedUiInitialized)
            StartPreviewWorker();
    }

    private void UpdatePreviewSelectorUi()
    {
        // Because the rate is normalized to one of four values, at most one FPS option is
        // highlighted, and none of them when the preview is off.
        var rate = NormalizePreviewRefreshRate(Volatile.Read(ref _previewRefreshRate));
        PreviewRateText.Text = _previewEnabled ? rate.ToString(CultureInfo.InvariantCulture) : "NONE";
        PreviewRateText.Visibility = _runtimeRunning ? Visibility.Visible : Visibility.Collapsed;

        SetPreviewRateOptionState(PreviewNoneOption, !_previewEnabled);
        SetPreviewRateOptionState(Preview15Option, _previewEnabled && rate == 15);
        SetPreviewRateOptionState(Preview30Option, _previewEnabled && rate == 30);
        SetPreviewRateOptionState(Preview45Option, _previewEnabled && rate == 45);
        SetPreviewRateOptionState(Preview60Option, _previewEnabled && rate == 60);
    }

    private void SetPreviewRateOptionState(Button button, bool selected)
    {
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        button.Foreground = selected ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("TextBrush");
    }

    /// <summary>
    /// Disposes any frame still waiting and clears the pump flag so a later QueuePreviewUiPump can
    /// post again. Dropping the bitmap forces the next frame to allocate a fresh one.
    /// </summary>
    private void ShowPreviewDisabledState()
    {
        Interlocked.Exchange(ref _latestPreviewFrame, null)?.Dispose();
        Interlocked.Exchange(ref _previewUiPumpQueued, 0);
        _previewBitmap = null;
        _previewBitmapStride = 0;
        PreviewImage.Source = null;
        PreviewPlaceholder.Visibility = Visibility.Visible;
        PreviewPlaceholderTitle.Text = "Preview disabled";
        PreviewPlaceholderSubtitle.Text = "Choose 15, 30, 45, or 60 FPS above to enable it.";
        PreviewStatusText.Text = "OFF";
        PreviewStatusDot.Fill = new SolidColorBrush(Color.FromRgb(104, 115, 132));
        ScriptFpsText.Text = "—";
        FullscreenPreviewButton.IsEnabled = false;
        if (_fullscreenWindow is { IsVisible: true })
            _fullscreenWindow.Close();
    }

    /// <summary>
    /// Only the four offered rates pass through. Anything else, including 0 or negative values,
    /// becomes 60.
    /// </summary>
    private static int NormalizePreviewRefreshRate(int rate) => rate switch
    {
        15 => 15,
        30 => 30,
        45 => 45,
        60 => 60,
        _ => 60
    };

    private void StartPreviewWorker()
    {
        // No-op while an earlier worker task has not completed, so two loops never run at once.
        if (_previewWorkerTask is { IsCompleted: false })
            return;

        _previewWorkerCts?.Dispose();
        _previewWorkerCts = new CancellationTokenSource();
        var token = _previewWorkerCts.Token;
        // The token is also given to Task.Run, so a token already cancelled means the loop never
        // starts.
        _previewWorkerTask = Task.Run(() => PreviewReaderLoopAsync(token), token);
    }

    private async Task PreviewReaderLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var frame = _previewReader.TryRead();

            // A separate raw frame is read only when clips are enabled, a recorder exists and
            // overlays are excluded. Otherwise the overlaid preview frame is what goes into the
            // clip.
            var rawFrame = _uiSettings.ClipEnabled && _clipRecorder is not null && !_uiSettings.ClipIncludeOverlays
                ? _clipRawReader.TryRead()
                : null;
            // The raw frame is disposed right after AddVideo returns or throws. The preview frame
            // is not disposed here because it continues on to the UI.
            try
            {
                if (_uiSettings.ClipEnabled && _clipRecorder is { } recorder)
                {
                    var clipFrame = _uiSettings.ClipIncludeOverlays ? frame : rawFrame;
                    if (clipFrame is not null)
                        recorder.AddVideo(clipFrame);
                }
            }
            finally
            {
                rawFrame?.Dispose();
            }

            if (frame is not null)
            {
                // Swapping in the newest frame disposes any frame the UI has not yet taken. Frames
                // arriving faster than the UI drains them are dropped rather than queued.
                Interlocked.Exchange(ref _latestPreviewFrame, frame)?.Dispose();
                QueuePreviewUiPump();
            }

            var rate = NormalizePreviewRefreshRate(Volatile.Read(ref _previewRefreshRate));
            // These are polling delays, shorter than a frame period: 60 FPS waits 4 ms against a
            // frame every ~16.7 ms, 45 waits 5, 30 waits 8 and 15 waits 12.
            var delayMs = rate >= 60 ? 4 : rate >= 45 ? 5 : rate >= 30 ? 8 : 12;
            // ConfigureAwait(false) keeps the loop off the UI thread, and cancellation during the
            // delay ends the loop.
            try { await Task.Delay(delayMs, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void QueuePreviewUiPump()
    {
        // The 0/1 flag allows only one pending pump. Exchange returning 1 means a pump is already
        // queued and will pick up the newest frame.
        if (Interlocked.Exchange(ref _previewUiPumpQueued, 1) != 0)
            return;

        Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            new Action(PumpPreviewFromQueue));
    }

    private void PumpPreviewFromQueue()
    {
        // The flag is cleared before pumping so a frame stored during PumpPreview can queue
        // another pump.
        Interlocked.Exchange(ref _previewUiPumpQueued, 0);
        PumpPreview();

        // Re-queues if a frame is still waiting after the pump. The flag keeps this from posting
        // twice if the worker has already queued one.
        if (Volatile.Read(ref _latestPreviewFrame) is not null)
            QueuePreviewUiPump();
    }

    private void StopPreviewWorker()
    {
        // The fields are cleared first so a following StartPreviewWorker sees no running task and
        // creates a fresh one.
        var cts = _previewWorkerCts;
        var task = _previewWorkerTask;
        _previewWorkerCts = null;
        _previewWorkerTask = null;

        if (cts is not null)
        {
            try { cts.Cancel(); } catch { }
        }

        if (task is not null)
        {
            // Waits at most 250 ms for the loop to finish. Exceptions from Cancel, Wait and
            // Dispose are all swallowed.
            try { task.Wait(250); } catch { }
        }

        try { cts?.Dispose(); } catch { }
        Interlocked.Exchange(ref _latestPreviewFrame, null)?.Dispose();
        Interlocked.Exchange(ref _previewUiPumpQueued, 0);
    }

    private bool PumpPreview()
    {
        // Runs on the UI thread and takes ownership of the pending frame, which must be disposed
        // on every path. Returns true only when a frame was drawn.
        var frame = Interlocked.Exchange(ref _latestPreviewFrame, null);
        if (!_previewEnabled)
        {
            frame?.Dispose();
            return false;
        }

        if (frame is null)
        {
            // Without a new frame, the status changes only after 1.5 s since the last drawn frame,
            // so short gaps between frames do not make the status flicker.
            if ((DateTime.UtcNow - _lastPreviewFrameUtc).TotalSeconds > 1.5)
            {
                PreviewStatusText.Text = _runtimeRunning ? "WAITING FOR FRAME" : "NO FRAME";
                PreviewStatusDot.Fill = new SolidColorBrush(Color.FromRgb(104, 115, 132));
                if (!_runtimeRunning)
                    ScriptFpsText.Text = "—";
            }
            return false;
        }

        try
        {
            // The bitmap is reused and overwritten in place unless width, height or stride change.
            // A new bitmap must be pushed to both the image and the fullscreen window, because
            // they still reference the old one.
            if (_previewBitmap is null || _previewBitmap.PixelWidth != frame.Width || _previewBitmap.PixelHeight != frame.Height || _previewBitmapStride != frame.Stride)
            {
                // Bgr24 means 3 bytes per pixel, so a 1920-pixel-wide frame needs a stride of at
                // least 5760 bytes.
                _previewBitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr24, null);
                _previewBitmapStride = frame.Stride;
                PreviewImage.Source = _previewBitmap;
                _fullscreenWindow?.SetFrame(_previewBitmap);
            }

            _previewBitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Buffer, frame.Stride, 0);
            _lastPreviewFrameUtc = DateTime.UtcNow;
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
            PreviewStatusText.Text = "PREVIEW";
            PreviewStatusDot.Fill = (Brush)FindResource("SuccessBrush");
            // A ScriptFps of 0 or less is shown as a dash.
            ScriptFpsText.Text = frame.ScriptFps > 0 ? frame.ScriptFps.ToString("0.0", CultureInfo.InvariantCulture) : "—";
            return true;
        }
        finally
        {
            // The frame is disposed after the copy whether or not WritePixels throws.
            frame.Dispose();
        }
    }

    /// <summary>
    /// Only one fullscreen window exists at a time, and a second click just activates it. It starts
    /// from the current image source; later bitmap replacements reach it through SetFrame.
    /// </summary>
    private void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        if (_fullscreenWindow is { IsVisible: true })
        {
            _fullscreenWindow.Activate();
            return;
        }

        _fullscreenWindow = new FullscreenPreviewWindow(PreviewImage.Source)
        {
            Owner = this
        };
        // Clearing the field on close lets the next click create a new window.
        _fullscreenWindow.Closed += (_, _) => _fullscreenWindow = null;
        _fullscreenWindow.Show();
    }

    private void PumpLogs()
    {
        var text = _logTail.ReadNew();
        if (string.IsNullOrEmpty(text))
            return;

        var filtered = FilterRuntimeOutput(text);
        if (!string.IsNullOrEmpty(filtered))
            AppendScriptLog(PrefixRuntimeOutput(filtered));
    }

    /// <summary>
    /// Splits on \r\n, \r or \n and keeps each shown line's own terminator. Text after the last
    /// terminator is held in _runtimeLogPendingText and prepended to the next chunk. For example,
    /// pending "[SYN" plus "CER] WAIT STATUS: x\nok" gives a dropped noise line, and "ok" is held
    /// until its newline arrives.
    /// </summary>
    private string FilterRuntimeOutput(string text)
    {
        var combined = _runtimeLogPendingText + text;
        var output = new StringBuilder(combined.Length);
        int lineStart = 0;
        int i = 0;
        while (i < combined.Length)
        {
            char ch = combined[i];
            if (ch != '\r' && ch != '\n')
            {
                i++;
                continue;
            }

            int contentEnd = i;
            // \r\n counts as a single terminator. A \r at the very end of a chunk ends the line by
            // itself, so a \n starting the next chunk becomes an empty line, which passes the
            // filter.
            if (ch == '\r' && i + 1 < combined.Length && combined[i + 1] == '\n')
                i += 2;
            else
                i++;

            var content = combined.Substring(lineStart, contentEnd - lineStart);
            if (ShouldShowRuntimeLogLine(content))
                output.Append(content).Append(combined.Substring(contentEnd, i - contentEnd));
            lineStart = i;
        }

        // Keep any partial line until more output arrives. This prevents a
        // split "Syncer: ON" chunk or a lone "[" from slipping through.
        _runtimeLogPendingText = combined.Substring(lineStart);
        return output.ToString();
    }

    /// <summary>
    /// Blank lines and lines without a syncer tag always pass. A syncer line passes only if it
    /// matches none of the noise phrases and contains an error word. The noise check runs first, so
    /// "[SYNCER] WAIT STATUS: failed" is hidden while "[SYNCER] launch failed" is shown.
    /// </summary>
    private static bool ShouldShowRuntimeLogLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return true;

        bool isSyncerLine = line.Contains("[SYNCER]", StringComparison.OrdinalIgnoreCase)
                            || line.Contains("[SYNCER-WORKER]", StringComparison.OrdinalIgnoreCase);
        if (!isSyncerLine)
            return true;

        foreach (var diagnosticNoise in new[]
        {
            "================================================================",
            "SYNCER LAUNCH REQUEST",
            "SYNCER STOP REQUEST",
            "Development fallback",
            "python exe =",
            "runner =",
            "project root =",
            "_launch_worker returned",
            "WAIT STATUS:",
            "WORKER STARTED",
            "initial control=",
            "SYNCER START CONFIRMED",
            "SYNCER STOP CONFIRMED"
        })
        {
            if (line.Contains(diagnosticNoise, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // These are case-insensitive substring matches, so "error" also matches "errors" or any
        // word containing it.
        foreach (var errorLike in new[]
        {
            "error", "failed", "failure", "exception", "traceback", "fatal",
            "denied", "missing", "not found", "unavailable", "unable", "could not",
            "cannot", "crash", "unexpectedly"
        })
        {
            if (line.Contains(errorLike, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// _runtimeLogAtLineStart persists across calls, so the prefix lands only at real line starts
    /// and not at chunk boundaries. Empty lines get no prefix: "a\n\nb" becomes "[SCRIPT]
    /// a\n\n[SCRIPT] b".
    /// </summary>
    private string PrefixRuntimeOutput(string text)
    {
        var output = new StringBuilder(text.Length + 32);
        foreach (var c in text)
        {
            if (_runtimeLogAtLineStart && c != '\r' && c != '\n')
            {
                output.Append("[SCRIPT] ");
                _runtimeLogAtLineStart = false;
            }
            output.Append(c);
            if (c == '\r' || c == '\n')
                _runtimeLogAtLineStart = true;
        }
        return output.ToString();
    }

    private void AppendUiLog(string message)
    {
        // Uses local time with milliseconds and always ends with a newline.
        AppendScriptLog($"{DateTime.Now:HH:mm:ss.fff} [DILEMMA] {message}{Environment.NewLine}");
    }

    /// <summary>
    /// Throttles by key. The timestamp is updated only when a message is logged, so with a 5 s
    /// interval, calls at 0, 3 and 6 s log at 0 and 6 s.
    /// </summary>
    private void AppendUiLogOncePer(string key, string message, TimeSpan interval)
    {
        if (_logRateLimit.TryGetValue(key, out var last) && (DateTime.UtcNow - last) < interval)
            return;

        _logRateLimit[key] = DateTime.UtcNow;
        AppendUiLog(message);
    }

    private void AppendScriptLog(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        LogTextBox.AppendText(text);
        // Once the text passes 160,000 characters, only the last 120,000 are kept. Trimming
        // therefore happens in steps of about 40,000 characters rather than on every append, and
        // it may cut mid-line.
        if (LogTextBox.Text.Length > 160_000)
            LogTextBox.Text = LogTextBox.Text[^120_000..];
        LogTextBox.ScrollToEnd();
    }

    private void CopyLogs_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(LogTextBox.Text))
            return;
        // Clipboard failures are reported in the log rather than thrown to the caller.
        try
        {
            Clipboard.SetText(LogTextBox.Text);
        }
        catch (Exception ex)
        {
            AppendUiLog("Could not copy output: " + ex.Message);
        }
    }

    private void ClearLogs_Click(object sender, RoutedEventArgs e)
    {
        LogTextBox.Clear();
        // Resets the line state so the next output starts a new prefixed line, and a held partial
        // line is discarded.
        _runtimeLogAtLineStart = true;
        _runtimeLogPendingText = string.Empty;
    }

    private void GearButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = !SettingsPopup.IsOpen;
    }

    private void AccentCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The _loading guard makes selections set by code during loading neither apply nor save
        // anything.
        if (_loading || AccentCombo.SelectedItem is not ComboBoxItem item)
            return;
        _uiSettings.Accent = item.Tag?.ToString() ?? "orange";
        ApplyCurrentTheme();
        SetOutputModeUi(_setupMode);
        UiSettingsStore.Save(_uiSettings);
    }

    private void AppearanceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || AppearanceCombo.SelectedItem is not ComboBoxItem item)
            return;
        _uiSettings.Appearance = item.Tag?.ToString() ?? "dark";
        ApplyCurrentTheme();
        UpdateCustomAppearanceControls();
        UiSettingsStore.Save(_uiSettings);
    }

    private void InterfaceScaleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || InterfaceScaleCombo.SelectedItem is not ComboBoxItem item)
            return;
        // A missing or non-numeric tag falls back to 100, and unsupported values are normalized to
        // 100.
        if (!int.TryParse(item.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedPercent))
            selectedPercent = 100;

        _uiSettings.InterfaceScalePercent = NormalizeInterfaceScalePercent(selectedPercent);
        ApplyInterfaceScale();
        UiSettingsStore.Save(_uiSettings);
    }

    /// <summary>
    /// Accepts only the eight steps from 80 to 150 percent.
    /// </summary>
    private static int NormalizeInterfaceScalePercent(int percent) => percent switch
    {
        80 => 80,
        90 => 90,
        100 => 100,
        110 => 110,
        120 => 120,
        130 => 130,
        140 => 140,
        150 => 150,
        _ => 100
    };

    private void ApplyInterfaceScale()
    {
        var scale = NormalizeInterfaceScalePercent(_uiSettings.InterfaceScalePercent) / 100.0;
        // LayoutTransform scales the whole root grid and also affects layout measurement, so 120
        // percent becomes a 1.2 scale on both axes.
        RootGrid.LayoutTransform = new ScaleTransform(scale, scale);
    }


    private void DetectionBoxSizingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || DetectionBoxSizingCombo.SelectedItem is not ComboBoxItem item)
            return;

        // The same normalized value is stored and pushed into MeterDetector, so the detector and
        // the saved setting agree.
        _uiSettings.DetectionBoxSizingMode = DilemmaDesktop.NativeRuntime.Detection.MeterDetector.NormalizeDetectionBoxSizingMode(item.Tag?.ToString());
        DilemmaDesktop.NativeRuntime.Detection.MeterDetector.SetDetectionBoxSizingMode(_uiSettings.DetectionBoxSizingMode);
        UiSettingsStore.Save(_uiSettings);
    }

    private void DetectionBoxColorButton_Click(object sender, RoutedEventArgs e)
    {
        // Pick returns null on cancel, which leaves the setting untouched. "#FF0000" is passed to
        // NormalizeColor as the default.
        var picked = DilemmaDesktop.Services.NativeColorPicker.Pick(this, _uiSettings.DetectionBoxColor);
        if (picked is null)
            return;

        _uiSettings.DetectionBoxColor = DilemmaDesktop.Services.ThemeManager.NormalizeColor(picked, "#FF0000");
        DilemmaDesktop.NativeRuntime.Detection.MeterDetector.SetDetectionBoxColor(_uiSettings.DetectionBoxColor);
        UpdateCustomAppearanceControls();
        UiSettingsStore.Save(_uiSettings);
    }

    private void GradientColor1Button_Click(object sender, RoutedEventArgs e)
    {
        var picked = DilemmaDesktop.Services.NativeColorPicker.Pick(this, _uiSettings.CustomGradientColor1);
        if (picked is null)
            return;

        _uiSettings.CustomGradientColor1 = DilemmaDesktop.Services.ThemeManager.NormalizeColor(picked, "#0C0F13");
        SaveCustomTheme();
    }

    private void GradientColor2Button_Click(object sender, RoutedEventArgs e)
    {
        var picked = DilemmaDesktop.Services.NativeColorPicker.Pick(this, _uiSettings.CustomGradientColor2);
        if (picked is null)
            return;

        _uiSettings.CustomGradientColor2 = DilemmaDesktop.Services.ThemeManager.NormalizeColor(picked, "#3A2108");
        SaveCustomTheme();
    }

    private void GradientDirectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || GradientDirectionCombo.SelectedItem is not ComboBoxItem item)
            return;
        _uiSettings.CustomGradientDirection = DilemmaDesktop.Services.ThemeManager.NormalizeDirection(item.Tag?.ToString());
        SaveCustomTheme();
    }

    private void CustomPanelBackgroundCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || CustomPanelBackgroundCombo.SelectedItem is not ComboBoxItem item)
            return;
        _uiSettings.CustomPanelBackground = DilemmaDesktop.Services.ThemeManager.NormalizeCustomPanelBackground(item.Tag?.ToString());
        SaveCustomTheme();
    }

    /// <summary>
    /// Applies the theme, refreshes the custom controls, then persists, so the saved file matches
    /// what is shown.
    /// </summary>
    private void SaveCustomTheme()
    {
        ApplyCurrentTheme();
        UpdateCustomAppearanceControls();
        UiSettingsStore.Save(_uiSettings);
    }

    private void ImportTheme_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import Dilemma Theme",
            DefaultExt = ".dtheme",
            Filter = "Dilemma Theme (*.dtheme)|*.dtheme|JSON (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // If Load throws, _uiSettings has not yet been touched and the error is shown in a
            // dialog.
            var package = ThemeShareService.Load(dialog.FileName);
            var wasLoading = _loading;
            // _loading is set while the combos are re-selected so their SelectionChanged handlers
            // return early, instead of each one applying and saving a half-updated theme. The
            // previous value is restored in finally.
            _loading = true;
            try
            {
                // Only appearance fields and the detection box color are copied. Interface scale
                // and detection box sizing keep their current values.
                _uiSettings.Accent = package.Accent;
                _uiSettings.Appearance = package.Appearance;
                _uiSettings.CustomGradientColor1 = package.GradientColor1;
                _uiSettings.CustomGradientColor2 = package.GradientColor2;
                _uiSettings.CustomGradientDirection = package.GradientDirection;
                _uiSettings.CustomPanelBackground = package.PanelBackground;
                _uiSettings.DetectionBoxColor = package.DetectionBoxColor;
                SelectComboByTag(AccentCombo, _uiSettings.Accent);
                SelectComboByTag(AppearanceCombo, _uiSettings.Appearance);
                SelectComboByTag(GradientDirectionCombo, _uiSettings.CustomGradientDirection);
                SelectComboByTag(CustomPanelBackgroundCombo, _uiSettings.CustomPanelBackground);
            }
            finally
            {
                _loading = wasLoading;
            }

            // Applies and persists once, after every field has been updated.
            ApplyCurrentTheme();
            DilemmaDesktop.NativeRuntime.Detection.MeterDetector.SetDetectionBoxColor(_uiSettings.DetectionBoxColor);
            UpdateCustomAppearanceControls();
            SetOutputModeUi(_setupMode);
            UiSettingsStore.Save(_uiSettings);
            ThemedMessageWindow.ShowInfo(this, "Theme imported", $"Imported {Path.GetFileName(dialog.FileName)}. Only visual theme settings were changed.");
        }
        catch (Exception ex)
        {
            ThemedMessageWindow.ShowError(this, "Theme import failed", ex.Message);
        }
    }

    private void ExportTheme_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Dilemma Theme",
            FileName = "Dilemma-Theme.dtheme",
            DefaultExt = ".dtheme",
            AddExtension = true,
            Filter = "Dilemma Theme (*.dtheme)|*.dtheme|JSON (*.json)|*.json"
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // Writes from the current in-memory settings, not from the file on disk.
            ThemeShareService.Save(dialog.FileName, _uiSettings);
            ThemedMessageWindow.ShowInfo(this, "Theme exported", "Theme exported successfully. The file contains appearance settings only and is safe to share.");
        }
        catch (Exception ex)
        {
            ThemedMessageWindow.ShowError(this, "Theme export failed", ex.Message);
        }
    }

    private void ApplyCurrentTheme()
    {
        ThemeManager.Apply(
            _uiSettings.Accent,
            _uiSettings.Appearance,
            _uiSettings.CustomGradientColor1,
            _uiSettings.CustomGradientColor2,
            _uiSettings.CustomGradientDirection,
            _uiSettings.CustomPanelBackground);
    }

    private void UpdateCustomAppearanceControls()
    {
        // Returns early when the custom appearance controls do not exist yet.
        if (CustomAppearancePanel is null)
            return;

        DetectionBoxColorText.Text = _uiSettings.DetectionBoxColor;
        // ColorConverter.ConvertFromString throws on strings it cannot parse, so every stored
        // color must be a parseable color string.
        DetectionBoxColorSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_uiSettings.DetectionBoxColor));

        CustomAppearancePanel.Visibility = string.Equals(_uiSettings.Appearance, "custom", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

        GradientColor1Text.Text = _uiSettings.CustomGradientColor1;
        GradientColor2Text.Text = _uiSettings.CustomGradientColor2;
        GradientColor1Swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_uiSettings.CustomGradientColor1));
        GradientColor2Swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_uiSettings.CustomGradientColor2));
    }

    private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;
        // A double-click toggles between maximized and normal instead of starting a drag.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        try
        {
            // DragMove throws InvalidOperationException if the left button is no longer pressed,
            // and that exception is swallowed here.
            DragMove();
        }
        catch
        {
        }
    }

}
