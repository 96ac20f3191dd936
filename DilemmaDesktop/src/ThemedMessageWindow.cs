/*
 * Builds a modal dialog in code, coloured from the app's theme resources, and reports whether its
 * first button was pressed. Every public helper goes through Show, which builds the window from
 * the button labels and the tall and error flags, then reads ShowDialog's nullable result. Only an
 * explicit true counts as a yes, so the second button, Escape or closing the window all give
 * false. The brushes are resource references, so the dialog follows the app's brushes while it is
 * open.
 */
using System.Windows;
using System.Windows.Controls;

namespace DilemmaDesktop;

/// <summary>
/// Small message box in the app's theme: a title, a message and one or two buttons. The "Tall"
/// variants give long texts more room and a scroll bar.
/// </summary>
public sealed class ThemedMessageWindow : Window
{
    /// <summary>
    /// Pass tall to widen the window from 420 to 540 and raise the message cap from 300 to 520.
    /// Pass error to recolour only the heading; the message text keeps TextBrush. A null cancelText
    /// gives a single-button window.
    /// </summary>
    private ThemedMessageWindow(Window? owner, string title, string message, string okText, string? cancelText, bool tall, bool error)
    {
        Title = title;
        Width = tall ? 540 : 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Only a visible owner is used for centring and ownership. WPF refuses an Owner window
        // that has never been shown, so a hidden owner falls back to centring on the screen with
        // no Owner set.
        WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        if (owner is { IsVisible: true })
            Owner = owner;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        // SetResourceReference looks the key up dynamically instead of copying a brush, so a theme
        // swap recolours the open dialog.
        SetResourceReference(BackgroundProperty, "DropDownBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        var root = new StackPanel { Margin = new Thickness(18, 16, 18, 14) };
        var heading = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "TextBrush");
        root.Children.Add(heading);

        var text = new TextBlock
        {
            Text = message,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        // The ScrollViewer caps the message area's height and shows a scroll bar only when the
        // wrapped text is longer. SizeToContent.Height then sizes the window to the capped
        // content.
        root.Children.Add(new ScrollViewer
        {
            Content = text,
            MaxHeight = tall ? 520 : 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        var ok = new Button
        {
            Content = okText,
            MinWidth = 84,
            Padding = new Thickness(12, 4, 12, 4),
            IsDefault = true
        };
        // Assigning DialogResult on a window opened with ShowDialog closes it and makes ShowDialog
        // return true.
        ok.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(ok);
        // The second button needs no click handler. IsCancel makes both its click and Escape close
        // the dialog with DialogResult false.
        if (cancelText is not null)
        {
            var cancel = new Button
            {
                Content = cancelText,
                MinWidth = 84,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(8, 0, 0, 0),
                IsCancel = true
            };
            buttons.Children.Add(cancel);
        }
        root.Children.Add(buttons);
        Content = root;
    }

    /// <summary>
    /// ShowDialog returns bool?, and comparing it with true turns both false and null into false.
    /// The info and error helpers discard this result.
    /// </summary>
    private static bool Show(Window? owner, string title, string message, string okText, string? cancelText, bool tall = false, bool error = false) =>
        new ThemedMessageWindow(owner, title, message, okText, cancelText, tall, error).ShowDialog() == true;

    public static void ShowInfo(Window? owner, string title, string message) => Show(owner, title, message, "OK", null);

    public static void ShowInfoTall(Window? owner, string title, string message) => Show(owner, title, message, "OK", null, tall: true);

    public static void ShowError(Window? owner, string title, string message) => Show(owner, title, message, "OK", null, error: true);

    /// <summary>True when the user confirms; closing the window counts as No.</summary>
    public static bool ShowQuestion(Window? owner, string title, string message) => Show(owner, title, message, "Yes", "No");

    /// <summary>
    /// This is the same Yes/No question as ShowQuestion, but wider and allowing a message area up
    /// to 520 pixels high.
    /// </summary>
    public static bool ShowQuestionTall(Window? owner, string title, string message) => Show(owner, title, message, "Yes", "No", tall: true);

    /// <summary>True for the first choice (yesText); the second choice or closing gives false.</summary>
    public static bool ShowChoice(Window? owner, string title, string message, string yesText, string noText) => Show(owner, title, message, yesText, noText);
}
