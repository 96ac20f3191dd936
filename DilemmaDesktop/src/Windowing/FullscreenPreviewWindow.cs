using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DilemmaDesktop.Windowing;

/// <summary>
/// Borderless maximised window that shows the preview bitmap. The main window hands it a new
/// bitmap through SetFrame when the frame size changes; Escape or a double-click closes it.
/// </summary>
public sealed class FullscreenPreviewWindow : Window
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform };

    public FullscreenPreviewWindow(ImageSource? source)
    {
        Title = "Dilemma Preview";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        Background = Brushes.Black;
        _image.Source = source;
        Content = _image;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                Close();
        };
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2)
                Close();
        };
    }

    public void SetFrame(ImageSource? source) => _image.Source = source;
}
