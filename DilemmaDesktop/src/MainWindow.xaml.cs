using DilemmaDesktop.Models;
using DilemmaDesktop.Services;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Controls.Primitives;
using WpfBrushes = System.Windows.Media.Brushes;

namespace DilemmaDesktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the syncer status boxes. Value text blocks and dots are kept in fields so later
    /// updates can change them in place; they start with placeholder text.
    /// </summary>
    private FrameworkElement CreateSyncerLiveStatusPanel()
    {
        var root = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 2)
        };

        var coreRows = CreateSyncerStatusRowsPanel();
        _syncerLiveStatusValue = CreateSyncerStatusValue("Stopped");
        coreRows.Children.Add(CreateSyncerStatusRow("Syncer", _syncerLiveStatusValue));

        _syncerGamePresenceValue = CreateSyncerStatusValue("Inactive");
        _syncerGameStatusDot = CreateSyncerStatusDot("MutedBrush");
        coreRows.Children.Add(CreateSyncerStatusRow("Game", _syncerGamePresenceValue, _syncerGameStatusDot));

        _syncerPlayersValue = CreateSyncerStatusValue("—");
        coreRows.Children.Add(CreateSyncerStatusRow("Players", _syncerPlayersValue));

        _syncerGameIpValue = CreateSyncerStatusValue("—");
        coreRows.Children.Add(CreateSyncerStatusRow("Game IP", _syncerGameIpValue));

        root.Children.Add(CreateSyncerStatusBox(coreRows));

        // The Dynamic and Auto Delay panels are held in fields, not just added to the tree, so
        // they stay reachable after construction.
        _syncerLegacyLivePanel = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0)
        };
        _syncerLegacyLivePanel.Children.Add(CreateSyncerStatusSubheading("DYNAMIC"));

        var legacyRows = CreateSyncerStatusRowsPanel();
        _syncerDesyncStatusValue = CreateSyncerStatusValue("Stopped");
        _syncerDesyncStatusDot = CreateSyncerStatusDot("MutedBrush");
        legacyRows.Children.Add(CreateSyncerStatusRow("Desync", _syncerDesyncStatusValue, _syncerDesyncStatusDot));

        _syncerAvgInValue = CreateSyncerStatusValue("— ms");
        legacyRows.Children.Add(CreateSyncerStatusRow("Avg In", _syncerAvgInValue));

        _syncerAvgOutValue = CreateSyncerStatusValue("— ms");
        legacyRows.Children.Add(CreateSyncerStatusRow("Avg Out", _syncerAvgOutValue));

        _syncerOutDeltaValue = CreateSyncerStatusValue("— ms");
        legacyRows.Children.Add(CreateSyncerStatusRow("Out Δ", _syncerOutDeltaValue));

        _syncerLegacyLivePanel.Children.Add(CreateSyncerStatusBox(legacyRows));
        root.Children.Add(_syncerLegacyLivePanel);

        _syncerMarcLivePanel = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0)
        };
        _syncerMarcLivePanel.Children.Add(CreateSyncerStatusSubheading("AUTO DELAY (2K27)"));

        var marcRows = CreateSyncerStatusRowsPanel();
        _syncerMarcStatusValue = CreateSyncerStatusValue("Stopped");
        marcRows.Children.Add(CreateSyncerStatusRow("Status", _syncerMarcStatusValue));

        _syncerMarcIntervalValue = CreateSyncerStatusValue("— ms");
        marcRows.Children.Add(CreateSyncerStatusRow("Interval", _syncerMarcIntervalValue));

        _syncerMarcJitterValue = CreateSyncerStatusValue("— ms");
        marcRows.Children.Add(CreateSyncerStatusRow("Jitter", _syncerMarcJitterValue));

        _syncerMarcAverageValue = CreateSyncerStatusValue("— ms");
        marcRows.Children.Add(CreateSyncerStatusRow("Average", _syncerMarcAverageValue));

        _syncerMarcBufferValue = CreateSyncerStatusValue("0");
        marcRows.Children.Add(CreateSyncerStatusRow("Buffer", _syncerMarcBufferValue));

        _syncerMarcEffectiveDelayValue = CreateSyncerStatusValue("— ms");
        marcRows.Children.Add(CreateSyncerStatusRow("Effective Delay", _syncerMarcEffectiveDelayValue));

        _syncerMarcLivePanel.Children.Add(CreateSyncerStatusBox(marcRows));
        root.Children.Add(_syncerMarcLivePanel);

        return root;
    }

    private static StackPanel CreateSyncerStatusRowsPanel() => new StackPanel();

    private Border CreateSyncerStatusBox(StackPanel rows)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new Thickness(9, 6, 9, 6),
            Child = rows
        };

        // Resource references rather than fixed brushes, so a theme change restyles these elements
        // without rebuilding them.
        border.SetResourceReference(Border.BackgroundProperty, "Panel2Brush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return border;
    }

    private static TextBlock CreateSyncerStatusSubheading(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 8.5,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(2, 0, 0, 5)
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return label;
    }

    private static TextBlock CreateSyncerStatusValue(string text)
    {
        var value = new TextBlock
        {
            Text = text,
            FontSize = 9.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        value.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return value;
    }

    private static System.Windows.Shapes.Ellipse CreateSyncerStatusDot(string brushResource)
    {
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 6,
            Height = 6,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushResource);
        return dot;
    }

    /// <summary>
    /// The fixed 92-wide label column lines up values across every row and box. An optional dot is
    /// placed left of the value text.
    /// </summary>
    private static Grid CreateSyncerStatusRow(string label, TextBlock value, System.Windows.Shapes.Ellipse? dot = null)
    {
        var row = new Grid { MinHeight = 22 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var name = new TextBlock
        {
            Text = label,
            FontSize = 9.25,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        name.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetColumn(name, 0);
        row.Children.Add(name);

        var valuePanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        if (dot != null)
        {
            valuePanel.Children.Add(dot);
        }

        // Reasserted here because the value block may come from anywhere, not only
        // CreateSyncerStatusValue.
        value.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        valuePanel.Children.Add(value);
        Grid.SetColumn(valuePanel, 1);
        row.Children.Add(valuePanel);
        return row;
    }

    /// <summary>
    /// Maps a section heading to its reset scope. Returns null for any heading not listed. "Dribble
    /// Moves" maps to "build", so resetting it also reloads builds.
    /// </summary>
    private static string? ResetScopeForSection(string section)
    {
        return section switch
        {
            "Timing" => "timing",
            "Timing Modifiers" => "timing_modifiers",
            "Shooting" => "shooting",
            "Controller Behavior" => "controller_behavior",
            "No Meter" => "no_meter",
            "Meter" => "meter",
            "Dribble Moves" => "build",
            "Quick Stop" => "quick_stop",
            "Syncer" => "syncer",
            _ => null
        };
    }

    private async void ResetSection_Click(object sender, RoutedEventArgs e)
    {
        // async void, so every failure must be caught here; an exception leaving this method would
        // not reach any caller. Clicks without a string scope Tag, or made before authentication,
        // are ignored.
        if (!_authenticated || sender is not System.Windows.Controls.Button button || button.Tag is not string scope)
        {
            return;
        }

        if (!ThemedMessageWindow.ShowQuestion(this, "Reset Defaults", "Reset this section to its default settings?"))
        {
            return;
        }

        // The button stays disabled for the whole reset so repeat clicks cannot start overlapping
        // resets; the finally re-enables it even when a request fails.
        button.IsEnabled = false;
        try
        {
            var selected = BuildSelector.SelectedItem as BuildProfile;
            int? buildNumber = selected?.Number;

            // "timing_all" has no server scope of its own: it is sent as two resets, "timing" then
            // "timing_modifiers", one after the other. If the first throws, the second is never
            // sent.
            if (string.Equals(scope, "timing_all", StringComparison.OrdinalIgnoreCase))
            {
                // The responses are only disposed, not read; a reset counts as successful when the
                // call does not throw.
                using var _ = await _api.ResetSettingsAsync("timing", buildNumber);
                using var __ = await _api.ResetSettingsAsync("timing_modifiers", buildNumber);
            }
            else
            {
                using var _ = await _api.ResetSettingsAsync(scope, buildNumber);
            }

            // The "build" scope also reloads the build list before settings are reloaded, so the
            // selector reflects the reset builds.
            if (scope == "build")
            {
                await LoadBuildsAsync();
            }

            await LoadSettingsAsync(true);
            // Maps the scope to a log label, e.g. "timing_all" -> "timing", "controller_behavior"
            // -> "humanization", "quick_stop" -> "quick stop".
            var resetLabel = string.Equals(scope, "timing_all", StringComparison.OrdinalIgnoreCase)
                ? "timing"
                : string.Equals(scope, "controller_behavior", StringComparison.OrdinalIgnoreCase)
                    ? "humanization"
                    : scope.Replace('_', ' ');
            AppendUiLog("Reset " + resetLabel + " settings to defaults.");
        }
        catch (Exception ex)
        {
            AppendUiLog("Reset failed: " + ex.Message);
            ThemedMessageWindow.ShowError(this, "Reset failed", ex.Message);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void BuildTitanSettingsUi()
    {
        foreach (var definition in _titanDefinitions)
        {
            // Titan rows use the compact sizes: smaller height, font and widths.
            TitanSettingsHost.Children.Add(CreateSettingRow(definition, compact: true));
        }
    }

    /// <summary>
    /// Builds one setting row: label and optional info badge in the star column, the editor in the
    /// auto column. Each key is registered in _settingControls and _settingRows; building a second
    /// row with the same key overwrites the earlier entry.
    /// </summary>
    private FrameworkElement CreateSettingRow(SettingDefinition definition, bool compact = false)
    {
        var root = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            MinHeight = compact ? 40 : 43
        };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 8, 4)
        };
        var label = new TextBlock
        {
            Text = definition.Label,
            FontSize = compact ? 10.5 : 11.25,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        labelPanel.Children.Add(label);

        if (!string.IsNullOrWhiteSpace(definition.Tooltip))
        {
            FrameworkElement infoBadge;
            // The two humanized timing keys get a clickable badge that opens a message window.
            // Every other tooltip is shown on hover, both on the badge and on the whole row.
            if (string.Equals(definition.Key, "humanized_stick_timing", StringComparison.OrdinalIgnoreCase)
                || string.Equals(definition.Key, "humanized_square_timing", StringComparison.OrdinalIgnoreCase))
            {
                infoBadge = CreatePopupInfoBadge(definition.Label, definition.Tooltip);
            }
            else
            {
                infoBadge = CreateTooltipInfoBadge(definition.Tooltip);
                root.ToolTip = definition.Tooltip;
            }

            infoBadge.Margin = new Thickness(6, 0, 0, 0);
            labelPanel.Children.Add(infoBadge);
        }

        Grid.SetColumn(labelPanel, 0);
        root.Children.Add(labelPanel);

        // control is what goes into the grid; settingControl is what is registered for the key.
        // They differ when the editor is wrapped in a panel, as for syncer_mode and sliders.
        FrameworkElement control;
        FrameworkElement settingControl;
        switch (definition.Kind)
        {
            case SettingKind.Toggle:
                var checkBox = new System.Windows.Controls.CheckBox
                {
                    Tag = definition.Key,
                    Style = (System.Windows.Style)FindResource("SwitchStyle"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    IsEnabled = !definition.ReadOnly
                };
                checkBox.Checked += DynamicToggle_Changed;
                checkBox.Unchecked += DynamicToggle_Changed;
                settingControl = checkBox;
                control = checkBox;
                break;

            case SettingKind.Combo:
                var combo = new System.Windows.Controls.ComboBox
                {
                    Tag = definition.Key,
                    Width = compact ? 124 : 128,
                    ItemsSource = definition.Options,
                    DisplayMemberPath = "Label",
                    SelectedValuePath = "Value",
                    IsEnabled = !definition.ReadOnly
                };
                combo.SelectionChanged += DynamicCombo_Changed;
                settingControl = combo;
                control = combo;

                if (string.Equals(definition.Key, "l2_stick_modifier", StringComparison.OrdinalIgnoreCase))
                {
                    combo.Width = 108;
                }

                if (string.Equals(definition.Key, "controller_behavior_mode", StringComparison.OrdinalIgnoreCase))
                {
                    combo.Width = 188;
                }

                if (string.Equals(definition.Key, "syncer_mode", StringComparison.OrdinalIgnoreCase))
                {
                    combo.Width = 188;
                    var syncerComboPanel = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    var syncerInfo = CreateTooltipInfoBadge("Auto Delay (2K27) was previously called MARC Syncer.\nDynamic was previously called Legacy Syncer.");
                    syncerInfo.Margin = new Thickness(0, 0, 6, 0);
                    syncerComboPanel.Children.Add(syncerInfo);
                    syncerComboPanel.Children.Add(combo);
                    control = syncerComboPanel;
                }
                break;

            case SettingKind.Slider:
                // The slider is never shown. It keeps the range, step and value, and stays
                // registered as the key's control, while the stepper buttons and value box are the
                // visible editor.
                var slider = new System.Windows.Controls.Slider
                {
                    Tag = definition.Key,
                    Minimum = definition.Min,
                    Maximum = definition.Max,
                    TickFrequency = definition.Step,
                    SmallChange = definition.Step,
                    LargeChange = Math.Max(definition.Step, (definition.Max - definition.Min) / 10.0),
                    IsEnabled = !definition.ReadOnly,
                    Visibility = System.Windows.Visibility.Hidden
                };
                slider.ValueChanged += DynamicSlider_Changed;

                var sliderPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                // The Tag carries the key and step direction as "key|-1" or "key|1", so one click
                // handler serves both buttons. Holding repeats after 350 ms, then every 70 ms.
                var decrementButton = new System.Windows.Controls.Primitives.RepeatButton
                {
                    Content = "−",
                    Tag = definition.Key + "|-1",
                    Width = 28,
                    Height = 29,
                    Padding = new Thickness(0),
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    IsEnabled = !definition.ReadOnly,
                    ToolTip = "Decrease " + definition.Label,
                    Style = (System.Windows.Style)FindResource("StepperRepeatButtonStyle"),
                    Delay = 350,
                    Interval = 70
                };
                decrementButton.Click += DynamicSliderStep_Click;

                var valueBox = new System.Windows.Controls.TextBox
                {
                    Tag = definition.Key,
                    Width = compact ? 44 : 48,
                    Height = 29,
                    Margin = new Thickness(4, 0, 4, 0),
                    Padding = new Thickness(3),
                    TextAlignment = System.Windows.TextAlignment.Center,
                    Style = (System.Windows.Style)FindResource("SliderValueBoxStyle"),
                    IsEnabled = !definition.ReadOnly
                };
                valueBox.LostKeyboardFocus += DynamicSliderBox_Commit;
                valueBox.KeyDown += DynamicSliderBox_KeyDown;

                var incrementButton = new System.Windows.Controls.Primitives.RepeatButton
                {
                    Content = "+",
                    Tag = definition.Key + "|1",
                    Width = 28,
                    Height = 29,
                    Padding = new Thickness(0),
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    IsEnabled = !definition.ReadOnly,
                    ToolTip = "Increase " + definition.Label,
                    Style = (System.Windows.Style)FindResource("StepperRepeatButtonStyle"),
                    Delay = 350,
                    Interval = 70
                };
                incrementButton.Click += DynamicSliderStep_Click;

                sliderPanel.Children.Add(decrementButton);
                sliderPanel.Children.Add(valueBox);
                sliderPanel.Children.Add(incrementButton);

                settingControl = slider;
                // The value box is tracked by key so slider changes can be mirrored into it.
                _sliderBoxes[definition.Key] = valueBox;
                control = sliderPanel;
                break;

            // Any kind not listed above falls through to a plain text box.
            default:
            case SettingKind.Text:
                var textBox = new System.Windows.Controls.TextBox
                {
                    Tag = definition.Key,
                    Width = compact ? 104 : 116,
                    IsEnabled = !definition.ReadOnly
                };
                textBox.LostKeyboardFocus += DynamicTextBox_Commit;
                textBox.KeyDown += DynamicTextBox_KeyDown;
                settingControl = textBox;
                control = textBox;
                break;
        }

        _settingControls[definition.Key] = settingControl;
        _settingRows[definition.Key] = root;
        Grid.SetColumn(control, 1);
        control.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        root.Children.Add(control);
        return root;
    }

    private System.Windows.Controls.Button CreatePopupInfoBadge(string title, string message)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = "i",
            Width = 17,
            Height = 17,
            Padding = new Thickness(0),
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "AccentBrush");
        button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "BorderBrush");
        button.Click += (_, _) => ThemedMessageWindow.ShowInfo(this, title, message);
        return button;
    }

    private Border CreateTooltipInfoBadge(string tooltip)
    {
        var badge = new Border
        {
            Width = 17,
            Height = 17,
            CornerRadius = new System.Windows.CornerRadius(8.5),
            BorderThickness = new Thickness(1),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = tooltip
        };

        badge.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        var label = new TextBlock
        {
            Text = "i",
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, -1, 0, 0)
        };

        label.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        badge.Child = label;

        return badge;
    }

    private async void DynamicToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not System.Windows.Controls.CheckBox { Tag: string key } checkBox)
        {
            return;
        }

        // Only turning Dribble Moves on is blocked when R3 is taken; turning it off is always
        // saved.
        var isEnabled = checkBox.IsChecked == true;
        if (key == "dribble_moves_enabled" && isEnabled && IsR3AssignedToShotFeature())
        {
            // Setting IsChecked to false raises Unchecked, which calls this handler again. With
            // _loading set, that call returns early, so the refused value is never saved. The
            // finally clears the flag even if the revert throws.
            _loading = true;
            try
            {
                checkBox.IsChecked = false;
            }
            finally
            {
                _loading = false;
            }

            ThemedMessageWindow.ShowInfo(this, "Button Conflict", "Dribble Moves uses R3. Rhythm Button and Quick Stop Button cannot use R3 while Dribble Moves is enabled.");
            return;
        }

        await SaveSettingAsync(key, isEnabled, true);

        if (string.Equals(key, "show_virtual_controller", StringComparison.OrdinalIgnoreCase))
        {
            UpdateGlobalControllerVisualizerVisibility();
        }
    }

    /// <summary>
    /// The checkbox reflects the current UI and wins over _state; with neither present, the result
    /// is false.
    /// </summary>
    private bool IsDribbleMovesEnabled()
    {
        if (_settingControls.TryGetValue("dribble_moves_enabled", out var control) &&
            control is System.Windows.Controls.CheckBox checkBox)
        {
            return checkBox.IsChecked == true;
        }

        return _state.TryGetValue("dribble_moves_enabled", out var value) && AsBool(value, false);
    }

    /// <summary>
    /// True when either the rhythm or quick stop button is set to R3, compared case-insensitively.
    /// A key with neither a control nor a stored value gives null and does not count as R3.
    /// </summary>
    private bool IsR3AssignedToShotFeature()
    {
        foreach (var settingKey in new[] { "rhythm_button", "quick_stop_button" })
        {
            string? buttonValue = null;
            // A built combo box holds the live selection and wins over _state, which may not yet
            // reflect an unsaved change.
            if (_settingControls.TryGetValue(settingKey, out var control) &&
                control is System.Windows.Controls.ComboBox comboBox)
            {
                buttonValue = comboBox.SelectedValue?.ToString();
            }
            else if (_state.TryGetValue(settingKey, out var value))
            {
                buttonValue = AsString(value, string.Empty);
            }

            if (string.Equals(buttonValue, "R3", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Handles every settings combo by its Tag key. Programmatic changes made while _loading is set
    /// are ignored, so loading remote state never writes it back.
    /// </summary>
    private async void DynamicCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || sender is not System.Windows.Controls.ComboBox combo || combo.Tag is not string key || combo.SelectedValue is null)
        {
            return;
        }

        var selected = combo.SelectedValue.ToString()!;
        // Rhythm and quick stop may not share an input, and neither may take R3 while Dribble
        // Moves is on. A rejected choice is reverted and never saved.
        if (key is "rhythm_button" or "quick_stop_button")
        {
            if (string.Equals(selected, "R3", StringComparison.OrdinalIgnoreCase)
                && IsDribbleMovesEnabled())
            {
                // The previous choice comes from RemovedItems. If there was none, or it is blank,
                // the combo is not reverted.
                var restore = e.RemovedItems.Count > 0 && e.RemovedItems[0] is OptionItem old
                    ? old.Value
                    : null;
                // Setting SelectedValue re-enters this handler, so _loading is raised to make that
                // re-entry return at once.
                _loading = true;
                try
                {
                    if (!string.IsNullOrWhiteSpace(restore))
                    {
                        combo.SelectedValue = restore;
                    }
                }
                finally
                {
                    _loading = false;
                }

                ThemedMessageWindow.ShowInfo(
                    this,
                    "Button Conflict",
                    "Dribble Moves uses R3. Rhythm Button and Quick Stop Button cannot use R3 while Dribble Moves is enabled.");
                return;
            }

            // Reads the partner combo's live value first and falls back to cached state when that
            // combo is not built.
            var otherKey = key == "rhythm_button" ? "quick_stop_button" : "rhythm_button";
            string? other = null;
            if (_settingControls.TryGetValue(otherKey, out var otherControl)
                && otherControl is System.Windows.Controls.ComboBox otherCombo)
            {
                other = otherCombo.SelectedValue?.ToString();
            }
            else if (_state.TryGetValue(otherKey, out var otherElement))
            {
                other = AsString(otherElement);
            }

            if (!string.IsNullOrWhiteSpace(other)
                && string.Equals(selected, other, StringComparison.OrdinalIgnoreCase))
            {
                var restore = e.RemovedItems.Count > 0 && e.RemovedItems[0] is OptionItem old
                    ? old.Value
                    : null;
                _loading = true;
                try
                {
                    if (!string.IsNullOrWhiteSpace(restore))
                    {
                        combo.SelectedValue = restore;
                    }
                }
                finally
                {
                    _loading = false;
                }

                ThemedMessageWindow.ShowInfo(
                    this,
                    "Button Conflict",
                    "Quick Stop Button and Rhythm Button cannot use the same input.");
                return;
            }
        }

        // Saves with no debounce before updating dependent rows, so the visibility helpers see the
        // new value.
        await SaveSettingAsync(key, selected, immediate: true);
        if (key == "syncer_mode")
        {
            _syncerMode = NormalizeSyncerMode(selected);
            UpdateSyncerModeVisibility();
        }
        else if (key == "meter_color")
        {
            UpdateMeterSettingsVisibility();
        }
        else if (key == "l2_stick_modifier")
        {
            UpdateTimingModifierVisibility();
        }
    }

    /// <summary>
    /// The text box is updated even while _loading is set, so values applied from remote state show
    /// at once. Only saving is skipped.
    /// </summary>
    private void DynamicSlider_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is not System.Windows.Controls.Slider slider || slider.Tag is not string key)
        {
            return;
        }

        var definition = FindDefinition(key);
        var value = RoundToStep(slider.Value, definition?.Step ?? 1);
        if (_sliderBoxes.TryGetValue(key, out var box))
        {
            box.Text = FormatSliderDisplay(key, value, definition?.Step ?? 1);
        }

        if (_loading)
        {
            return;
        }

        QueueSettingSave(key, ValueForDefinition(definition, value));
    }

    /// <summary>
    /// Tag format is "key|direction". LastIndexOf lets the key itself contain '|'.
    /// </summary>
    private void DynamicSliderStep_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading
            || sender is not System.Windows.Controls.Primitives.ButtonBase button
            || button.Tag is not string rawTag)
        {
            return;
        }

        var separator = rawTag.LastIndexOf('|');
        // Rejects an empty key (separator at 0) and an empty direction (separator last).
        if (separator <= 0 || separator >= rawTag.Length - 1)
        {
            return;
        }

        var key = rawTag[..separator];
        if (!int.TryParse(rawTag[(separator + 1)..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var direction))
        {
            return;
        }

        if (!_settingControls.TryGetValue(key, out var control) || control is not System.Windows.Controls.Slider slider)
        {
            return;
        }

        var definition = FindDefinition(key);
        // Rhythm tempo always steps by 0.001, whatever the definition says. A zero or negative
        // step falls back to 1.
        var step = IsRhythmTempoSetting(key)
            ? 0.001
            : definition?.Step ?? (slider.SmallChange > 0 ? slider.SmallChange : 1);
        if (step <= 0)
        {
            step = 1;
        }

        // Starts from the text box when it parses, so an uncommitted typed value is the base. For
        // example, a typed 1.234 with step 0.001 and direction 1 gives 1.235.
        var currentValue = slider.Value;
        if (_sliderBoxes.TryGetValue(key, out var box)
            && double.TryParse(
                box.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var typedValue))
        {
            typedValue = ParseSliderDisplayValue(key, typedValue);
            currentValue = Math.Clamp(typedValue, slider.Minimum, slider.Maximum);
        }

        // Only the sign of direction counts, so "key|5" still moves one step. Rounding happens
        // before clamping, so the result never leaves the slider's range.
        var updatedValue = Math.Clamp(RoundToStep(currentValue + Math.Sign(direction) * step, step), slider.Minimum, slider.Maximum);
        // Setting Value raises DynamicSlider_Changed, which queues the debounced save.
        slider.Value = updatedValue;

        if (_sliderBoxes.TryGetValue(key, out var updatedBox))
        {
            updatedBox.Text = FormatSliderDisplay(key, updatedValue, step);
        }
    }

    private void DynamicSliderBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            CommitSliderTextBox(sender as System.Windows.Controls.TextBox);
        }
    }

    private void DynamicSliderBox_Commit(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        CommitSliderTextBox(sender as System.Windows.Controls.TextBox);
    }

    /// <summary>
    /// Commits typed slider text. Text that does not parse restores the display from the slider and
    /// saves nothing.
    /// </summary>
    private void CommitSliderTextBox(System.Windows.Controls.TextBox? box)
    {
        if (_loading
            || box?.Tag is not string key
            || !_settingControls.TryGetValue(key, out var control)
            || control is not System.Windows.Controls.Slider slider)
        {
            return;
        }

        var definition = FindDefinition(key);
        if (!double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var typedValue))
        {
            box.Text = FormatSliderDisplay(key, slider.Value, definition?.Step ?? 1);
            return;
        }

        typedValue = ParseSliderDisplayValue(key, typedValue);

        // Clamped first and then rounded to the definition step, in the same way the drag handler
        // rounds.
        typedValue = Math.Clamp(typedValue, slider.Minimum, slider.Maximum);
        typedValue = RoundToStep(typedValue, definition?.Step ?? 1);
        // This raises DynamicSlider_Changed, which queues a 90 ms save. The zero-delay save below
        // replaces it for the same key, so it must come after.
        slider.Value = typedValue;
        QueueSettingSave(key, ValueForDefinition(definition, typedValue), 0);
    }

    private void DynamicTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            CommitTextBox(sender as System.Windows.Controls.TextBox);
        }
    }

    private void DynamicTextBox_Commit(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        CommitTextBox(sender as System.Windows.Controls.TextBox);
    }

    private void CommitTextBox(System.Windows.Controls.TextBox? box)
    {
        if (_loading || box?.Tag is not string key)
        {
            return;
        }

        var definition = FindDefinition(key);
        // Text is saved trimmed. Only Number definitions whose text parses become numeric.
        object value = box.Text.Trim();
        if (definition?.Kind == SettingKind.Number
            && double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numeric))
        {
            // Whole numbers are sent as int and fractions as double. For example, "12.0" becomes
            // 12 and "12.5" stays 12.5.
            value = Math.Abs(numeric % 1) < 0.0000001 ? (int)numeric : numeric;
        }

        QueueSettingSave(key, value, 0);
    }

    /// <summary>
    /// Cancels every queued per-key save. A save whose delay has already passed may still complete.
    /// </summary>
    private void CancelPendingSettingSaves()
    {
        foreach (var source in _saveTokens.Values)
        {
            source.Cancel();
            source.Dispose();
        }

        _saveTokens.Clear();
    }

    /// <summary>
    /// With no definition the raw text is returned unchanged.
    /// </summary>
    private static object? ParseSettingTextForPatch(SettingDefinition? definition, string text)
    {
        if (definition == null)
        {
            return text;
        }

        switch (definition.Kind)
        {
            case SettingKind.Toggle:
            {
                // Only 1, true, yes and on (in any case, with surrounding spaces) give true.
                // Anything else, including empty text, gives false.
                var normalized = text.Trim().ToLowerInvariant();
                return normalized == "1" || normalized == "true" || normalized == "yes" || normalized == "on";
            }

            case SettingKind.Slider:
            case SettingKind.Number:
                if (double.TryParse(
                        text,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var parsed))
                {
                    // Number values always become int, so 2.6 gives 3. Slider values become int
                    // only when the step is at least 1 and the value is whole. With step 0.5, "3"
                    // stays 3.0.
                    if (definition.Kind == SettingKind.Number
                        || (definition.Step >= 1 && Math.Abs(parsed - Math.Round(parsed)) < 1e-7))
                    {
                        return (int)Math.Round(parsed);
                    }

                    return parsed;
                }

                // Unparseable numeric text is passed through as a string.
                return text;

            default:
                return text;
        }
    }

    /// <summary>
    /// True while the user is typing in this key's box, so that ApplyState does not overwrite that
    /// box.
    /// </summary>
    private bool IsSettingTextEntryActive(string key)
    {
        if (_sliderBoxes.TryGetValue(key, out var box) && box.IsKeyboardFocusWithin)
        {
            return true;
        }

        return _settingControls.TryGetValue(key, out var control)
               && control is System.Windows.Controls.TextBox textBox
               && textBox.IsKeyboardFocusWithin;
    }

    /// <summary>
    /// Searches the left definitions before the titan ones, so the first match wins on a duplicate
    /// key.
    /// </summary>
    private SettingDefinition? FindDefinition(string key) =>
        _leftDefinitions.Concat(_titanDefinitions).FirstOrDefault(d => d.Key == key);

    /// <summary>
    /// Caches the value locally and holds off remote values for this key for 1.2 s. This stops an
    /// older polled state from reverting the control just after an edit.
    /// </summary>
    private async Task SaveSettingAsync(string key, object? value, bool immediate)
    {
        CacheLocalSettingValue(key, value);
        _suppressRemoteUntil[key] = DateTime.UtcNow.AddSeconds(1.2);
        if (immediate)
        {
            await SavePatchAsync(new Dictionary<string, object?> { [key] = value }, $"Updated {key}");
            return;
        }

        QueueSettingSave(key, value);
    }

    /// <summary>
    /// Per-key debounce. A newer value for the same key cancels the pending save, so only the
    /// latest value is sent. Different keys save on their own and in no set order.
    /// </summary>
    private void QueueSettingSave(string key, object? value, int delayMs = 90)
    {
        CacheLocalSettingValue(key, value);
        _suppressRemoteUntil[key] = DateTime.UtcNow.AddSeconds(1.2);

        if (_saveTokens.Remove(key, out var previous))
        {
            previous.Cancel();
            previous.Dispose();
        }

        var cts = new CancellationTokenSource();
        _saveTokens[key] = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                // A delay of 0 skips the wait but still saves on the thread pool.
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs, cts.Token);
                }

                await SavePatchAsync(new Dictionary<string, object?> { [key] = value }, null, cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Clone detaches the element from its temporary document. If serialization fails, the previous
    /// cached value stays.
    /// </summary>
    private void CacheLocalSettingValue(string key, object? value)
    {
        try
        {
            _state[key] = JsonSerializer.SerializeToElement(value).Clone();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing until authenticated, although callers have already updated the local cache and
    /// the hold. Cancellation is silent. Other failures are logged and never thrown to the caller.
    /// </summary>
    private async Task SavePatchAsync(IReadOnlyDictionary<string, object?> patch, string? successMessage = null, CancellationToken ct = default)
    {
        if (!_authenticated)
        {
            return;
        }

        try
        {
            using (await _api.SaveSettingsAsync(patch, ct))
            {
                if (!string.IsNullOrWhiteSpace(successMessage))
                {
                    AppendUiLog(successMessage + ".");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            QueueUiLog("Setting save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Merges remote state into the UI. _loading stays set throughout so the control handlers do
    /// not save the values back.
    /// </summary>
    private void ApplyState(Dictionary<string, JsonElement> fresh, bool force)
    {
        // Captured before any change, so the section list is rebuilt only when humanized mode
        // actually flips.
        var previousHumanizedMode = IsHumanizedModeActive();
        _loading = true;
        try
        {
            // The cache takes every remote value, even for keys whose controls are held below.
            foreach (var kvp in fresh)
            {
                _state[kvp.Key] = kvp.Value;
            }

            // Keys missing from fresh leave their controls as they are. force bypasses both the
            // typing check and the hold.
            foreach (var definition in _leftDefinitions.Concat(_titanDefinitions))
            {
                if (!fresh.TryGetValue(definition.Key, out var value))
                {
                    continue;
                }

                if (!force && IsSettingTextEntryActive(definition.Key))
                {
                    continue;
                }

                if (!force && _suppressRemoteUntil.TryGetValue(definition.Key, out var suppressUntil) && suppressUntil > DateTime.UtcNow)
                {
                    continue;
                }

                ApplySettingValue(definition, value);
            }

            if (fresh.TryGetValue("controller_hiding", out var hidingValue)
                && (force || !_suppressRemoteUntil.TryGetValue("controller_hiding", out var hidingSuppressUntil) || hidingSuppressUntil <= DateTime.UtcNow))
            {
                ControllerHidingToggle.IsChecked = AsBool(hidingValue);
            }

            if (fresh.TryGetValue("build_number", out var buildElement))
            {
                var number = AsInt(buildElement, 1);
                if (BuildSelector.ItemsSource is IEnumerable<BuildProfile> builds)
                {
                    // When no build matches the number (missing defaults to 1), the selection is
                    // cleared.
                    BuildSelector.SelectedItem = builds.FirstOrDefault(b => b.Number == number);
                }
            }

            // setup_mode wins when present. Otherwise an is_dilpy explicitly false means "titan2".
            // A missing is_dilpy or a true one means "virtual_controller".
            _setupMode = fresh.TryGetValue("setup_mode", out var setupMode)
                ? NormalizeOutputMode(AsString(setupMode, "virtual_controller"))
                : fresh.TryGetValue("is_dilpy", out var isDilpy) && !AsBool(isDilpy, true)
                    ? "titan2"
                    : "virtual_controller";
            _remotePlayPlatform = fresh.TryGetValue("remote_play_platform", out var remotePlatform)
                ? NormalizeRemotePlayPlatform(AsString(remotePlatform, "playstation"))
                : "playstation";
            // While a remote play operation is busy these toggles are left alone. Otherwise a
            // missing key unchecks them.
            if (!_remotePlayUiBusy)
            {
                RemotePlaySoundToggle.IsChecked = fresh.TryGetValue("remote_play_audio_enabled", out var remoteSound) && AsBool(remoteSound);
                RemotePlayMicToggle.IsChecked = fresh.TryGetValue("remote_play_microphone_enabled", out var remoteMic) && AsBool(remoteMic);
            }

            // When the key is missing, the current mode is kept and normalized again.
            _syncerMode = fresh.TryGetValue("syncer_mode", out var syncerMode)
                ? NormalizeSyncerMode(AsString(syncerMode, "legacy"))
                : NormalizeSyncerMode(_syncerMode);

            if (_syncerAdvancedOptionsToggle is not null
                && fresh.TryGetValue("syncer_use_advanced_options", out var advancedOptionsElement))
            {
                _syncerAdvancedOptionsToggle.IsChecked = AsBool(advancedOptionsElement);
            }

            if (force || !_suppressRemoteUntil.TryGetValue("workout_active", out var workoutSuppressUntil) || workoutSuppressUntil <= DateTime.UtcNow)
            {
                if (fresh.TryGetValue("workout_active", out var workoutElement))
                {
                    _activeWorkout = NormalizeWorkout(AsString(workoutElement, "none"));
                }
            }

            SetOutputModeUi(_setupMode);
            if (force || !_suppressRemoteUntil.TryGetValue("preview_mode", out var previewSuppressUntil) || previewSuppressUntil <= DateTime.UtcNow)
            {
                ApplyPreviewModeUi(GetStateString("preview_mode", "show_pc"));
            }
            UpdateSyncerModeVisibility();
            UpdateMeterSettingsVisibility();
            UpdateTimingModifierVisibility();
            UpdateWorkoutButtons();
            UpdateTimingModeSelection();
            if (previousHumanizedMode != IsHumanizedModeActive())
            {
                PopulateSettingsSectionList();
            }

            if (_globalControllerVisualizerToggle is not null
                && fresh.TryGetValue("show_virtual_controller", out var visualizerElement))
            {
                _globalControllerVisualizerToggle.IsChecked = AsBool(visualizerElement, true);
            }

            UpdateGlobalControllerVisualizerVisibility();

            if (force || !_suppressRemoteUntil.TryGetValue("use_window_capture", out var captureSuppressUntil) || captureSuppressUntil <= DateTime.UtcNow)
            {
                // A missing or false use_window_capture selects "card".
                var captureId = fresh.TryGetValue("use_window_capture", out var useWindowElement) && AsBool(useWindowElement)
                    ? "window"
                    : "card";
                // Reselects only when the mode differs, which avoids a redundant selection change.
                if (CaptureModeCombo.SelectedItem is not ComboBoxItem selectedCapture
                    || !string.Equals(selectedCapture.Tag?.ToString(), captureId, StringComparison.OrdinalIgnoreCase))
                {
                    SelectComboByTag(CaptureModeCombo, captureId);
                }
            }
        }
        finally
        {
            _loading = false;
        }
    }

    private void ApplySettingValue(SettingDefinition definition, JsonElement value)
    {
        if (!_settingControls.TryGetValue(definition.Key, out var control))
        {
            return;
        }

        switch (definition.Kind)
        {
            case SettingKind.Toggle:
                if (control is System.Windows.Controls.CheckBox checkBox)
                {
                    checkBox.IsChecked = AsBool(value);
                }
                break;
            case SettingKind.Combo:
                if (control is System.Windows.Controls.ComboBox combo)
                {
                    var comboValue = AsString(value);
                    if (string.Equals(definition.Key, "syncer_mode", StringComparison.OrdinalIgnoreCase))
                    {
                        comboValue = NormalizeSyncerMode(comboValue);
                    }

                    combo.SelectedValue = comboValue;
                }
                break;
            case SettingKind.Slider:
                if (control is System.Windows.Controls.Slider slider)
                {
                    // A missing or non-numeric value falls back to the slider minimum, and the
                    // result is clamped into range.
                    var sliderValue = Math.Clamp(AsDouble(value, slider.Minimum), slider.Minimum, slider.Maximum);
                    slider.Value = sliderValue;
                    if (_sliderBoxes.TryGetValue(definition.Key, out var box))
                    {
                        box.Text = FormatSliderDisplay(definition.Key, sliderValue, definition.Step);
                    }
                }
                break;
            case SettingKind.Number:
                if (control is System.Windows.Controls.TextBox numberBox)
                {
                    numberBox.Text = AsString(value);
                }
                break;
            case SettingKind.Text:
                if (control is System.Windows.Controls.TextBox textBox)
                {
                    textBox.Text = AsString(value);
                }
                break;
        }
    }

    private void SetEnabled(string key, bool enabled)
    {
        if (_settingControls.TryGetValue(key, out var control))
        {
            control.IsEnabled = enabled;
        }

        if (_sliderBoxes.TryGetValue(key, out var box))
        {
            box.IsEnabled = enabled;
        }
    }

    private void UpdateMeterSettingsVisibility()
    {
        if (!_settingRows.TryGetValue("cc_profile", out var row))
        {
            return;
        }

        // Reads the live combo when it exists and cached state otherwise. The profile row hides
        // only for White. A null selection keeps it visible.
        var selected = _settingControls.TryGetValue("meter_color", out var control) && control is System.Windows.Controls.ComboBox combo
            ? combo.SelectedValue?.ToString()
            : GetStateString("meter_color", "White");
        row.Visibility = string.Equals(selected, "White", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void UpdateTimingModifierVisibility()
    {
        var selected = _settingControls.TryGetValue("l2_stick_modifier", out var control) && control is System.Windows.Controls.ComboBox combo
            ? combo.SelectedValue?.ToString()
            : GetStateString("l2_stick_modifier", "post_move");
        // Exactly one of the two timing rows is visible at a time.
        var noDip = string.Equals(selected, "no_dip", StringComparison.OrdinalIgnoreCase);
        if (_settingRows.TryGetValue("post_offset", out var postOffsetRow))
        {
            postOffsetRow.Visibility = noDip ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_settingRows.TryGetValue("no_dip_timing", out var noDipTimingRow))
        {
            noDipTimingRow.Visibility = noDip ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void UpdateSyncerModeVisibility()
    {
        var mode = NormalizeSyncerMode(_syncerMode);
        // "v1" and "v2" are accepted as aliases of legacy and marc.
        var legacyMode = string.Equals(mode, "legacy", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "v1", StringComparison.OrdinalIgnoreCase);
        var marcMode = string.Equals(mode, "marc", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "v2", StringComparison.OrdinalIgnoreCase);
        var useAdvancedOptions = _syncerAdvancedOptionsToggle?.IsChecked == true;

        foreach (var kvp in _settingRows)
        {
            if (kvp.Key.StartsWith("syncer_legacy_", StringComparison.OrdinalIgnoreCase))
            {
                // The legacy minimum-gap row shows in legacy mode even without advanced options.
                // Every other syncer row also needs advanced options. The live panels depend only
                // on the mode.
                var alwaysVisibleLegacySetting = string.Equals(kvp.Key, "syncer_legacy_min_gap_ms", StringComparison.OrdinalIgnoreCase);
                kvp.Value.Visibility = legacyMode && (alwaysVisibleLegacySetting || useAdvancedOptions)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            else if (kvp.Key.StartsWith("syncer_marc_", StringComparison.OrdinalIgnoreCase))
            {
                kvp.Value.Visibility = marcMode && useAdvancedOptions ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        if (_syncerLegacyLivePanel is not null)
        {
            _syncerLegacyLivePanel.Visibility = legacyMode ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_syncerMarcLivePanel is not null)
        {
            _syncerMarcLivePanel.Visibility = marcMode ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private async void CaptureModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || !_authenticated)
        {
            return;
        }

        var useWindow = string.Equals(SelectedTag(CaptureModeCombo) ?? "card", "window", StringComparison.OrdinalIgnoreCase);
        // The hold here is 2 s rather than 1.2 s, so it covers the save and the source refresh
        // that follows.
        _suppressRemoteUntil["use_window_capture"] = DateTime.UtcNow.AddSeconds(2);
        // Saved before the sources are refreshed and the audio route restarted, which both come
        // after the mode change.
        await SavePatchAsync(new Dictionary<string, object?> { ["use_window_capture"] = useWindow });
        await RefreshCaptureSourcesAsync();
        RestartMediaAudioRoute();
    }

    private async void CaptureSourceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || !_authenticated || CaptureSourceCombo.SelectedItem is null)
        {
            return;
        }

        // A missing tag counts as card.
        var isWindow = (SelectedTag(CaptureModeCombo) ?? "card") == "window";
        if (isWindow
            && CaptureSourceCombo.SelectedItem is RemoteWindow window)
        {
            // The window handle and title are sent in one patch with the mode flag, so they arrive
            // together.
            await SavePatchAsync(new Dictionary<string, object?>
            {
                ["use_window_capture"] = true,
                ["window_capture_hwnd"] = window.Hwnd,
                ["window_capture_title"] = window.Title
            }, "Window capture source changed");
            return;
        }

        if (CaptureSourceCombo.SelectedItem is CaptureDevice device)
        {
            // The device name is stored locally and audio is rerouted before the remote save, so
            // both happen even if that save fails or is skipped.
            _uiSettings.CaptureDeviceName = device.Name;
            UiSettingsStore.Save(_uiSettings);
            RestartMediaAudioRoute();
            await SavePatchAsync(new Dictionary<string, object?>
            {
                ["use_window_capture"] = false,
                ["capture_card_number"] = device.Index
            }, "Capture device changed");
        }
    }

    private async void RefreshCapture_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await RefreshCaptureSourcesAsync();
    }
}
