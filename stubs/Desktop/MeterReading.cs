// Stand-in for the shot-meter recognition (no served package reads the game's meter): a plain
// colour-threshold reading. The pixels near the configured meter colour (White: every channel
// bright) form the DetectionBox; the meter is a bar that fills along its long side, so the fill is
// that side over the full bar length, taken as FullAspect times the bar's thickness.
using OpenCvSharp;

namespace DilemmaDesktop.NativeRuntime.Detection;

/// <summary>
/// One meter reading: where the meter is and how full it is (0..1).
/// </summary>
public readonly record struct MeterReading(DetectionBox Box, double Fill);

public static partial class MeterDetector
{
    /// <summary>
    /// Full bar length over thickness: the straight meter is a long thin bar, the arrow meter a
    /// shorter one.
    /// </summary>
    private static double FullAspect(string meter) => meter.Trim().StartsWith("arrow", StringComparison.OrdinalIgnoreCase) ? 6.0 : 10.0;

    /// <summary>
    /// BGR centre of each meter colour.
    /// </summary>
    private static Scalar Centre(string color) => color.Trim().ToLowerInvariant() switch
    {
        "green" => new Scalar(60, 200, 60),
        "yellow" => new Scalar(40, 220, 230),
        "purple" => new Scalar(200, 60, 150),
        "red" => new Scalar(50, 50, 220),
        "blue" => new Scalar(220, 120, 40),
        _ => new Scalar(255, 255, 255)
    };

    /// <summary>
    /// profile "wide" accepts colours further from the centre (capture cards that wash colour out).
    /// Fewer than MinPixels matching pixels is no meter.
    /// </summary>
    public static MeterReading Read(Mat frame, string color, string profile, string meter)
    {
        const int MinPixels = 12;
        using var mask = new Mat();
        if (string.Equals(color.Trim(), "White", StringComparison.OrdinalIgnoreCase))
            Cv2.InRange(frame, new Scalar(215, 215, 215), new Scalar(255, 255, 255), mask);
        else
        {
            var tolerance = string.Equals(profile, "wide", StringComparison.OrdinalIgnoreCase) ? 70 : 40;
            var c = Centre(color);
            Cv2.InRange(frame, new Scalar(c.Val0 - tolerance, c.Val1 - tolerance, c.Val2 - tolerance), new Scalar(c.Val0 + tolerance, c.Val1 + tolerance, c.Val2 + tolerance), mask);
        }
        if (Cv2.CountNonZero(mask) < MinPixels)
            return new MeterReading(default, 0);
        using var points = new Mat();
        Cv2.FindNonZero(mask, points);
        var rect = Cv2.BoundingRect(points);
        var thickness = Math.Max(1, Math.Min(rect.Width, rect.Height));
        var length = Math.Max(rect.Width, rect.Height);
        var fill = Math.Clamp(length / (thickness * FullAspect(meter)), 0, 1);
        return new MeterReading(new DetectionBox(true, rect.X, rect.Y, rect.Width, rect.Height), fill);
    }
}
