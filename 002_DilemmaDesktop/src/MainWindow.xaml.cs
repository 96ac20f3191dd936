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
                    var syncerCombo = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    var syncerInfo = CreateTooltipInfoBadge("Auto Delay (2K27) was previously called MARC Syncer.\nDynamic was previously called Legacy Syncer.");
                    syncerInfo.Margin = new Thickness(0, 0, 6, 0);
                    syncerCombo.Children.Add(syncerInfo);
                    syncerCombo.Children.Add(combo);
                    control = syncerCombo;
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
}
