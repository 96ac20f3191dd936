/*
 * Builds read-only help dialogs from a title and a list of heading and text pairs. The abstract
 * base lays out the whole window in its constructor. It puts a scrollable stack holding the title,
 * then each heading in the accent brush above its wrapped text, and docks a Close button at the
 * bottom. Brushes are resource references, so they follow theme resources that change while the
 * dialog is open. Both subclasses only pass a fixed title and fixed sections to the base
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace DilemmaDesktop;

/// <summary>
/// A themed dialog with a title and headed paragraphs of help text.
/// </summary>
public abstract class HelpWindow : Window
{
    /// <summary>
    /// The params array lets subclasses pass sections as a plain argument list; with no sections
    /// the dialog shows only the title and the Close button.
    /// </summary>
    protected HelpWindow(string title, params (string Heading, string Text)[] sections)
    {
        Title = title;
        Width = 560;
        Height = 600;
        ShowInTaskbar = false;
        // CenterOwner centers the dialog only over a window the caller assigns as Owner before
        // showing it.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        // Resource references are resolved dynamically, so a missing key leaves the property at
        // its default instead of throwing.
        SetResourceReference(BackgroundProperty, "DropDownBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        body.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // Sections are added in argument order, so the order passed by a subclass is the order on
        // screen.
        foreach (var (heading, text) in sections)
        {
            var label = new TextBlock
            {
                Text = heading,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 3)
            };
            // Headings use the accent resource rather than the window foreground, so they change
            // with the chosen accent.
            label.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            body.Children.Add(label);
            body.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // The button is both cancel and default, so Escape and Enter both trigger its Click
        // handler and close the dialog.
        var close = new Button
        {
            Content = "Close",
            MinWidth = 84,
            Padding = new Thickness(12, 4, 12, 4),
            IsCancel = true,
            IsDefault = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 8, 20, 14)
        };
        // Closing in the handler works whether the dialog was opened with Show or ShowDialog.
        close.Click += (_, _) => Close();
        var root = new DockPanel();
        // The docked button must be added before the ScrollViewer: the DockPanel fills its
        // remaining space with the last child, so reversing the order would hand the fill area to
        // the button.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        // Auto shows the scroll bar only when the sections are taller than the 600-pixel window
        // allows.
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
}

/// <summary>Help for the output system panel: what each output mode does.</summary>
public sealed class OutputSystemHelpWindow : HelpWindow
{
    /// <summary>
    /// The text is fixed and reads no settings, so it has to be edited by hand when an output mode
    /// changes.
    /// </summary>
    public OutputSystemHelpWindow() : base(
        "Output systems",
        ("What the output system is",
            "Dilemma reads your physical controller, applies its timing and shooting features and sends the processed controller state to the console through the output system chosen here. Stop the running script before switching to another output system."),
        ("Virtual Controller",
            "ViGEmBus creates a virtual controller. Use it with an external Remote Play client on this PC: the client sees the virtual controller, not your physical one. Turn on \"Hide the physical controller while running\" so the client does not see both pads (HidHide hides the physical pad only while Dilemma runs)."),
        ("Remote Play",
            "Dilemma connects to your PS5 through its own Remote Play session and sends the processed controller state directly. No virtual controller and no video stream are created. Pick the console, the PSN account and the physical input controller in the Remote Play panel; see its help for the steps."),
        ("Titan 2",
            "The Titan Two device is the physical input/output bridge: your controller plugs into the Titan Two and the Titan Two plugs into the console. Its own settings appear in the Titan Two panel."),
        ("MAKCU",
            "Native MAKCU output. PS5: the controller is connected to Windows, corrections go out through USB2 and USB1 goes to the PS5. Xbox: the physical controller stays on Windows and USB2 sends the processed output.\n\nThe panel also flashes or backs up the MAKCU firmware. Connect only the selected board (LEFT - USB1 or RIGHT - USB3) to your PC in BOOT mode, disconnected from the console, and do not unplug it while flashing or verifying."))
    {
    }
}

/// <summary>Help for the Remote Play panel: the steps from console discovery to a connection.</summary>
public sealed class RemotePlayHelpWindow : HelpWindow
{
    /// <summary>
    /// The step numbers are part of the heading strings, so reordering these arguments also means
    /// renumbering the headings.
    /// </summary>
    public RemotePlayHelpWindow() : base(
        "Remote Play",
        ("1. Find your PS5",
            "Turn the PS5 on or put it in Rest Mode, on the same network as this PC. Press Refresh beside the console list to discover it. The line under the list shows its name, address, state and whether it is registered."),
        ("2. Add your PSN account",
            "Press Add to sign in with the PlayStation account that owns the console. Remove deletes a saved account from Dilemma."),
        ("3. Register the console",
            "Register pairs the selected console with the selected account. Connect also registers automatically when needed. On a registered console the same button removes the saved registration; your account stays signed in."),
        ("4. Choose the input controller",
            "Select the physical controller Dilemma reads. Press Refresh after plugging one in. Launching in Remote Play mode needs a selected controller."),
        ("5. Sound and microphone",
            "Turn on Sound to play the console audio on the chosen output device, and Microphone to send the chosen input device to the console. Both can be changed while connected."),
        ("6. Connect and launch",
            "Press Connect, then Launch. Launch also connects by itself if the session is not open yet. Disconnect ends the session. Registration and account changes are locked while connected."),
        ("Xbox",
            "Xbox Remote Play is shown for the final layout but stays disabled."))
    {
    }
}
