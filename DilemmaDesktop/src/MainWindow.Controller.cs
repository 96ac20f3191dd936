/*
 * Builds the controller settings controls of the main window in code: a Legacy/Humanized
 * timing-mode selector with one host panel per mode, a collapsible timing-modifier block, a syncer
 * header, workout start rows, a section reset button and small label-plus-info row helpers. The
 * mode buttons and both hosts are kept in fields so UpdateTimingModeSelection can later show only
 * the active mode's host and restyle the buttons. A mode change is saved through SaveSettingAsync
 * before the selector, section list and visualizer are refreshed. The modifier block's visibility
 * is stored in _uiSettings and animated when toggled. The handlers ignore input while _loading is
 * set.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Documents;
using DilemmaDesktop.Models;
using DilemmaDesktop.Services;
using NAudio.Wave;

namespace DilemmaDesktop;

public partial class MainWindow
{
    /// <summary>
    /// Both mode hosts are always built and added, and only their Visibility changes afterwards, so
    /// a mode switch keeps each mode's rows in place instead of rebuilding them. Each key must
    /// exist in _leftDefinitions, because First throws InvalidOperationException when no definition
    /// matches.
    /// </summary>
    private void AddTimingModeControls(StackPanel options)
    {
        options.Children.Add(CreateInlinePopupInfoLabelRow(
            "Timing Mode",
            "Choose Humanized or Legacy. This switch activates that mode and displays its own timing settings. Humanized (the default) uses four independent timings. Legacy uses the original three timings. Your values in the other mode are preserved when you switch."));

        var selector = new Grid
        {
            Margin = new Thickness(0, 5, 0, 9),
            MinHeight = 36
        };
        selector.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        selector.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The Tag holds the mode string that TimingModeButton_Click checks and saves as
        // controller_behavior_mode.
        _legacyTimingModeButton = new Button
        {
            Content = "Legacy",
            Tag = "legacy",
            Height = 35,
            Margin = new Thickness(0, 0, 3, 0),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            ToolTip = "Use Legacy gameplay behavior and show Legacy timing controls."
        };
        _legacyTimingModeButton.Click += TimingModeButton_Click;
        selector.Children.Add(_legacyTimingModeButton);

        // The Humanized button's tag is "constrained", not "humanized". The click handler compares
        // it ordinally against "constrained" and "legacy", so the two strings must match exactly.
        _humanizedTimingModeButton = new Button
        {
            Content = "Humanized",
            Tag = "constrained",
            Height = 35,
            Margin = new Thickness(3, 0, 0, 0),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            ToolTip = "Use Humanized gameplay behavior and show its four timing controls."
        };
        _humanizedTimingModeButton.Click += TimingModeButton_Click;
        // Legacy stays in the default column 0 and Humanized takes column 1, giving two equal
        // star-width halves.
        Grid.SetColumn(_humanizedTimingModeButton, 1);
        selector.Children.Add(_humanizedTimingModeButton);

        options.Children.Add(selector);

        _humanizedTimingModeHost = new StackPanel();
        // The order of this key array fixes the order of the rows inside the host.
        foreach (var key in new[] { "humanized_square_timing", "humanized_stick_timing", "humanized_rhythm_timing", "humanized_rhythm_tempo" })
        {
            var definition = _leftDefinitions.First(d => d.Key == key);
            _humanizedTimingModeHost.Children.Add(CreateSettingRow(definition));
        }

        _legacyTimingModeHost = new StackPanel();
        foreach (var key in new[] { "timing_offset", "rhythm_push", "rhythm_tempo" })
        {
            var definition = _leftDefinitions.First(d => d.Key == key);
            _legacyTimingModeHost.Children.Add(CreateSettingRow(definition));
        }

        options.Children.Add(_humanizedTimingModeHost);
        options.Children.Add(_legacyTimingModeHost);
        // This call comes after both buttons and both hosts are assigned, so the first render
        // already shows the correct host and highlight.
        UpdateTimingModeSelection();

        options.Children.Add(CreatePanelDivider());
        options.Children.Add(CreateSettingRow(_leftDefinitions.First(d => d.Key == "timing_incrementer")));
        options.Children.Add(CreateSettingRow(_leftDefinitions.First(d => d.Key == "shooting_debug")));
    }

    /// <summary>
    /// Exactly one host ends up visible: the Humanized host when IsHumanizedModeActive is true,
    /// otherwise the Legacy host. The null checks make the method skip any control that has not
    /// been built yet.
    /// </summary>
    private void UpdateTimingModeSelection()
    {
        var humanized = IsHumanizedModeActive();

        if (_humanizedTimingModeHost is not null)
        {
            _humanizedTimingModeHost.Visibility = humanized ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_legacyTimingModeHost is not null)
        {
            _legacyTimingModeHost.Visibility = humanized ? Visibility.Collapsed : Visibility.Visible;
        }

        SetTimingModeButtonAppearance(_humanizedTimingModeButton, humanized);
        SetTimingModeButtonAppearance(_legacyTimingModeButton, !humanized);
    }

    /// <summary>
    /// Brushes are set with SetResourceReference rather than assigned directly, so they follow
    /// theme resource changes. A selected button gets an accent background with BgBrush text in
    /// bold. An unselected button gets Panel2Brush with TextBrush in semibold.
    /// </summary>
    private static void SetTimingModeButtonAppearance(Button? button, bool selected)
    {
        if (button is null)
        {
            return;
        }

        button.SetResourceReference(Control.BackgroundProperty, selected ? "AccentBrush" : "Panel2Brush");
        button.SetResourceReference(Control.BorderBrushProperty, selected ? "AccentBrush" : "BorderBrush");
        button.SetResourceReference(Control.ForegroundProperty, selected ? "BgBrush" : "TextBrush");
        button.FontWeight = selected ? FontWeights.Bold : FontWeights.SemiBold;
    }


    /// <summary>
    /// Switches the behavior mode after several checks, persists the change, then refreshes the
    /// dependent UI.
    /// </summary>
    private async void TimingModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while loading, when not authenticated, or when the sender is not a
        // Button carrying a string Tag.
        if (_loading || !_authenticated || sender is not Button button || button.Tag is not string mode)
        {
            return;
        }

        // Any tag other than the two known mode strings is dropped, so no other value can be
        // saved.
        if (mode is not ("constrained" or "legacy"))
        {
            return;
        }

        // Clicking the already active mode returns early, with no confirmation and no save.
        var currentMode = IsHumanizedModeActive() ? "constrained" : "legacy";
        if (string.Equals(currentMode, mode, StringComparison.Ordinal))
        {
            return;
        }

        // Only a switch to Legacy asks for confirmation; switching back to Humanized needs none.
        // If ShowChoice returns false, nothing is saved.
        if (mode == "legacy"
            && !ThemedMessageWindow.ShowChoice(
                this,
                "Legacy mode",
                "Legacy is risky!\n\nLegacy uses the old, snappier release style from before version 7.05. Humanized is the less risky option. Legacy uses its own timing values.",
                "Use Legacy",
                "Stay Humanized"))
        {
            return;
        }

        // The button is disabled while the save is awaited so repeated clicks cannot start
        // overlapping saves. The finally block re-enables it even when the save throws, but the
        // exception still leaves the handler.
        button.IsEnabled = false;
        try
        {
            await SaveSettingAsync("controller_behavior_mode", mode, true);
            // These refresh steps run only after the save completes. If SaveSettingAsync throws,
            // they are skipped and the UI keeps showing the previous mode.
            UpdateTimingModeSelection();
            PopulateSettingsSectionList();
            UpdateControllerVisualizer();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
    /// <summary>
    /// Adds a divider, a header with a toggle, and a bordered block holding every definition in the
    /// "Timing Modifiers" section, plus explanatory text.
    /// </summary>
    private void AddTimingModifiersUi(StackPanel options)
    {
        options.Children.Add(CreatePanelDivider());

        var header = new Grid { MinHeight = 38, Margin = new Thickness(0, 2, 0, 5) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock
        {
            Text = "Show additional modifiers",
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);
        header.Children.Add(label);

        // IsChecked is set in the initializer before the Checked/Unchecked handlers are attached,
        // so building the toggle does not save settings or start an animation.
        var toggle = new CheckBox
        {
            Style = (Style)FindResource("ThemedCheckBoxStyle"),
            VerticalAlignment = VerticalAlignment.Center,
            IsChecked = _uiSettings.ShowAdditionalTimingModifiers,
            ToolTip = "Show Fade, Go-To Shot, and the selectable L2 + Stick timing modifier."
        };
        toggle.Checked += ShowAdditionalTimingModifiers_Changed;
        toggle.Unchecked += ShowAdditionalTimingModifiers_Changed;
        Grid.SetColumn(toggle, 1);
        header.Children.Add(toggle);
        options.Children.Add(header);

        var advanced = new StackPanel();
        advanced.Children.Add(CreateInlineInfoLabelRow(
            "Timing Modifiers",
            "Modifiers follow the input that actually started the shot, not just whether Rhythm Shooting is enabled. Regular Square / Right Stick shots still use Timing Offset and its active modifiers even with Rhythm Shooting enabled; shots started with the configured Rhythm Button use Rhythm Timing instead. Post Move uses L2 / LT + Right Stick. No Dip uses L2 / LT with Square or Right Stick on regular shots, and L2 / LT with the configured Rhythm Button on rhythm shots (including Stick). Fade is a separate shot type and never stacks with Post Move or No Dip. Go-To Shot is strictly Right Stick Up, works for rhythm or regular shots, and is disabled whenever L2 / LT or R2 / RT is held, so it cannot stack with the other shot modifiers. Because Post Move and No Dip overlap on L2 / LT + Right Stick, only the selected L2 + Stick modifier is applied."));
        var overlapNote = new TextBlock
        {
            Text = "Post Move and No Dip overlap on L2 / LT + Right Stick, so only one can be active at a time.",
            FontSize = 9.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        };
        overlapNote.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        advanced.Children.Add(overlapNote);

        // Rows are chosen by a case-insensitive match on Section and keep the order they have in
        // _leftDefinitions.
        foreach (var definition in _leftDefinitions.Where(d => string.Equals(d.Section, "Timing Modifiers", StringComparison.OrdinalIgnoreCase)))
        {
            advanced.Children.Add(CreateSettingRow(definition));
        }

        // The initial visibility is applied directly without animation. A TranslateTransform is
        // installed up front so AnimateTimingModifiers has a Y offset to animate.
        _timingModifiersHost = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 6, 8, 7),
            Margin = new Thickness(0, 1, 0, 4),
            Visibility = _uiSettings.ShowAdditionalTimingModifiers ? Visibility.Visible : Visibility.Collapsed,
            Child = advanced,
            RenderTransform = new TranslateTransform()
        };
        _timingModifiersHost.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        _timingModifiersHost.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        options.Children.Add(_timingModifiersHost);
    }

    /// <summary>
    /// Every toggle writes the new flag to UiSettingsStore immediately and then animates the block
    /// in or out.
    /// </summary>
    private void ShowAdditionalTimingModifiers_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not CheckBox checkBox)
        {
            return;
        }

        _uiSettings.ShowAdditionalTimingModifiers = checkBox.IsChecked == true;
        UiSettingsStore.Save(_uiSettings);
        AnimateTimingModifiers(_uiSettings.ShowAdditionalTimingModifiers);
    }

    /// <summary>
    /// Both directions last 180 ms with a cubic ease-out. Showing makes the block visible, then
    /// fades opacity 0→1 while sliding Y -8→0. Hiding fades 1→0 while sliding 0→-8, and collapses
    /// the block only when the fade completes.
    /// </summary>
    private void AnimateTimingModifiers(bool show)
    {
        if (_timingModifiersHost is null)
        {
            return;
        }

        // If RenderTransform is not a TranslateTransform, a new one is installed so the Y
        // animation always has a target.
        var translate = _timingModifiersHost.RenderTransform as TranslateTransform ?? new TranslateTransform();
        _timingModifiersHost.RenderTransform = translate;
        var duration = TimeSpan.FromMilliseconds(180);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        if (show)
        {
            _timingModifiersHost.Visibility = Visibility.Visible;
            _timingModifiersHost.Opacity = 0;
            translate.Y = -8;
            _timingModifiersHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
            translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-8, 0, duration) { EasingFunction = ease });
            return;
        }

        // The Completed handler is attached before BeginAnimation so it is registered when the
        // fade finishes.
        var hide = new DoubleAnimation(1, 0, duration) { EasingFunction = ease };
        hide.Completed += (_, _) =>
        {
            if (_timingModifiersHost is null)
            {
                return;
            }

            // Passing null removes the animations. Without this, the held end values (opacity 0, Y
            // -8) would override the local values set below. Resetting to opacity 1 and Y 0 before
            // collapsing leaves a known state for the next show.
            _timingModifiersHost.BeginAnimation(OpacityProperty, null);
            translate.BeginAnimation(TranslateTransform.YProperty, null);
            _timingModifiersHost.Opacity = 1;
            translate.Y = 0;
            _timingModifiersHost.Visibility = Visibility.Collapsed;
        };
        _timingModifiersHost.BeginAnimation(OpacityProperty, hide);
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -8, duration) { EasingFunction = ease });
    }
    /// <summary>
    /// The header button's text, tooltip and colour are taken from _syncerRunning when the panel is
    /// built. The button is kept in _syncerHeaderButton and wired to Syncer_Click.
    /// </summary>
    private void AddSyncerStatusUi(StackPanel options)
    {
        options.Children.Add(CreatePanelDivider());

        var header = new Grid { Margin = new Thickness(0, 3, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var statusLabel = new TextBlock
        {
            Text = "Syncer Status",
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(statusLabel, 0);
        header.Children.Add(statusLabel);

        _syncerHeaderButton = new Button
        {
            Content = _syncerRunning ? "■ Stop" : "▶ Start",
            MinWidth = 70,
            Height = 28,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 9.5,
            FontWeight = FontWeights.SemiBold,
            ToolTip = _syncerRunning ? "Stop Syncer" : "Start Syncer"
        };
        _syncerHeaderButton.SetResourceReference(Control.ForegroundProperty, _syncerRunning ? "DangerBrush" : "SuccessBrush");
        _syncerHeaderButton.Click += Syncer_Click;
        Grid.SetColumn(_syncerHeaderButton, 1);
        header.Children.Add(_syncerHeaderButton);

        options.Children.Add(header);
        options.Children.Add(CreateSyncerLiveStatusPanel());
    }

    /// <summary>
    /// Builds one row per SupportedWorkouts entry, each with a label and a Start button tagged with
    /// the workout id for WorkoutButton_Click.
    /// </summary>
    private FrameworkElement CreateWorkoutOptionsPanel()
    {
        // The button map is cleared so a rebuilt panel holds only the new buttons. Because the loop
        // below assigns by indexer, a repeated id in SupportedWorkouts keeps only its last button.
        _workoutButtons.Clear();
        var panel = new StackPanel { Margin = new Thickness(0, 3, 0, 0) };

        foreach (var (id, label) in SupportedWorkouts)
        {
            var row = new Grid { MinHeight = 40, Margin = new Thickness(0, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleLabel = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titleLabel, 0);
            row.Children.Add(titleLabel);

            var button = new Button
            {
                Content = "▶ Start",
                Tag = id,
                MinWidth = 70,
                Height = 27,
                Padding = new Thickness(8, 0, 8, 0),
                FontSize = 9.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Click += WorkoutButton_Click;
            _workoutButtons[id] = button;
            Grid.SetColumn(button, 1);
            row.Children.Add(button);

            panel.Children.Add(row);
        }

        // This runs after the map is filled, so UpdateWorkoutButtons sees every button of the new
        // panel.
        UpdateWorkoutButtons();
        return panel;
    }

    /// <summary>
    /// Produces a muted label with an info button on the right. The button shows the tooltip on
    /// hover and also runs the given handler when clicked.
    /// </summary>
    private FrameworkElement CreateInlineInfoActionRow(string text, string tooltip, RoutedEventHandler handler)
    {
        var shell = new Grid { MinHeight = 32, Margin = new Thickness(0, 0, 0, 4) };
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock
        {
            Text = text,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetColumn(label, 0);
        shell.Children.Add(label);

        var info = CreateInfoButton(tooltip);
        info.Click += handler;
        Grid.SetColumn(info, 1);
        shell.Children.Add(info);

        return shell;
    }

    /// <summary>
    /// The info button here only carries a tooltip and has no click handler. The label and button
    /// sit side by side in a horizontal StackPanel.
    /// </summary>
    private FrameworkElement CreateInlineInfoLabelRow(string text, string tooltip)
    {
        var shell = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 4)
        };

        var label = new TextBlock
        {
            Text = text,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        shell.Children.Add(label);

        var info = CreateInfoButton(tooltip);
        info.Margin = new Thickness(7, 0, 0, 0);
        shell.Children.Add(info);

        return shell;
    }

    /// <summary>
    /// Same layout as CreateInlineInfoLabelRow, but it uses a popup badge that receives the label
    /// text along with the message, instead of a tooltip button.
    /// </summary>
    private FrameworkElement CreateInlinePopupInfoLabelRow(string text, string message)
    {
        var shell = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 4)
        };

        var label = new TextBlock
        {
            Text = text,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        shell.Children.Add(label);

        var info = CreatePopupInfoBadge(text, message);
        info.Margin = new Thickness(7, 0, 0, 0);
        shell.Children.Add(info);

        return shell;
    }

    /// <summary>
    /// A fixed 21×21 "i" button with no padding. Its foreground follows AccentBrush through a
    /// resource reference.
    /// </summary>
    private Button CreateInfoButton(string tooltip)
    {
        var button = new Button
        {
            Content = "i",
            Width = 21,
            Height = 21,
            Padding = new Thickness(0),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tooltip
        };
        button.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        return button;
    }

    /// <summary>
    /// A 1-pixel line at 75% opacity with 7 units of vertical margin, coloured by BorderBrush.
    /// </summary>
    private FrameworkElement CreatePanelDivider()
    {
        var line = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 7, 0, 7),
            Opacity = 0.75
        };
        line.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
        return line;
    }

    /// <summary>
    /// The "Timing" section (matched case-insensitively) always resets with scope "timing_all".
    /// Other sections take their scope from ResetScopeForSection, and a null or blank scope adds
    /// neither the divider nor the button.
    /// </summary>
    private void AddSectionResetUi(StackPanel options, string section)
    {
        var scope = string.Equals(section, "Timing", StringComparison.OrdinalIgnoreCase)
            ? "timing_all"
            : ResetScopeForSection(section);
        if (string.IsNullOrWhiteSpace(scope))
        {
            return;
        }

        options.Children.Add(CreatePanelDivider());

        // The scope travels in Tag to ResetSection_Click, and the tooltip names the section
        // through SettingsSectionDisplayName.
        var resetButton = new Button
        {
            Content = "Reset",
            Tag = scope,
            Height = 29,
            MinWidth = 64,
            Padding = new Thickness(12, 0, 12, 0),
            FontSize = 9.5,
            HorizontalAlignment = HorizontalAlignment.Right,
            ToolTip = $"Reset {SettingsSectionDisplayName(section)} settings to their defaults."
        };
        resetButton.Click += ResetSection_Click;
        options.Children.Add(resetButton);
    }
}
