using System.Globalization;
using OpenCvSharp;

namespace DilemmaDesktop.NativeRuntime.Detection;

/// <summary>
/// The preview overlay of the detection box. The window sets its colour and sizing from the
/// appearance settings; the preview thread draws with the latest values.
/// </summary>
public static partial class MeterDetector
{
    /// <summary>
    /// "tight" draws the box as detected; "padded" grows it by PaddingPixels on every side.
    /// </summary>
    public const string TightSizing = "tight";
    public const string PaddedSizing = "padded";
    private const int PaddingPixels = 8;
    private const int Thickness = 2;

    private static volatile string _sizingMode = TightSizing;
    /// <summary>
    /// 0xRRGGBB; red until the window sets its colour.
    /// </summary>
    private static volatile int _boxRgb = 0xFF0000;

    /// <summary>
    /// Any case; null or an unknown value becomes "tight".
    /// </summary>
    public static string NormalizeDetectionBoxSizingMode(string? mode)
        => string.Equals(mode?.Trim(), PaddedSizing, StringComparison.OrdinalIgnoreCase) ? PaddedSizing : TightSizing;

    public static void SetDetectionBoxSizingMode(string? mode) => _sizingMode = NormalizeDetectionBoxSizingMode(mode);

    /// <summary>
    /// Takes "#RRGGBB" or "#AARRGGBB" (the alpha is not drawn); anything else keeps the current
    /// colour.
    /// </summary>
    public static void SetDetectionBoxColor(string? color)
    {
        var hex = (color ?? string.Empty).Trim().TrimStart('#');
        if (hex.Length == 8)
            hex = hex[2..];
        if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            _boxRgb = rgb;
    }

    /// <summary>
    /// Draws the box on the frame in the set colour and sizing, kept inside the frame. The meter
    /// and its position are already reflected in the box the caller passes.
    /// </summary>
    public static void DrawDetection(Mat frame, DetectionBox box, string meter, string meterPosition)
    {
        if (!box.Found || frame.Empty())
            return;
        var pad = _sizingMode == PaddedSizing ? PaddingPixels : 0;
        var left = Math.Clamp(box.X - pad, 0, frame.Cols - 1);
        var top = Math.Clamp(box.Y - pad, 0, frame.Rows - 1);
        var right = Math.Clamp(box.X + box.Width + pad, left + 1, frame.Cols);
        var bottom = Math.Clamp(box.Y + box.Height + pad, top + 1, frame.Rows);
        var rgb = _boxRgb;
        // OpenCV colours are blue, green, red.
        var colour = new Scalar(rgb & 0xFF, (rgb >> 8) & 0xFF, (rgb >> 16) & 0xFF);
        Cv2.Rectangle(frame, new Rect(left, top, right - left, bottom - top), colour, Thickness);
    }
}
