// Stand-in for the shot-meter recognition (no served package reads the game's meter): a plain
// colour-threshold reading. It searches the frame from the row PreviewWorker shifts the box by
// (240 px for meter_position feet, 160 px for head) down, and the box it gives is relative to that
// region. The largest connected patch of pixels near the configured meter colour (White: every
// channel bright) is the meter, its DetectionBox. The bar stands upright and fills upward: its
// width is its thickness and its height its length, so the fill is the height over the full bar
// length, taken as FullAspect times the width.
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
    /// BGR centre of each meter colour; White is every channel at 255.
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
    /// The fill of an upright bar found as box: its height over the full bar length.
    /// </summary>
    public static double Fill(DetectionBox box, string meter) => Math.Clamp(box.Height / (Math.Max(1, box.Width) * FullAspect(meter)), 0, 1);

    /// <summary>
    /// profile "wide" accepts colours further from the centre (capture cards that wash colour out).
    /// A largest patch of fewer than MinPixels pixels is no meter.
    /// </summary>
    public static MeterReading Read(Mat frame, string color, string profile, string meter, string meterPosition)
    {
        const int MinPixels = 12;
        var top = meterPosition.Equals("head", StringComparison.OrdinalIgnoreCase) ? 160 : 240;
        if (frame.Rows <= top)
            return new MeterReading(default, 0);
        using var region = new Mat(frame, new Rect(0, top, frame.Cols, frame.Rows - top));
        using var mask = new Mat();
        var tolerance = string.Equals(profile, "wide", StringComparison.OrdinalIgnoreCase) ? 70 : 40;
        var centre = Centre(color);
        Cv2.InRange(region, new Scalar(centre.Val0 - tolerance, centre.Val1 - tolerance, centre.Val2 - tolerance), new Scalar(centre.Val0 + tolerance, centre.Val1 + tolerance, centre.Val2 + tolerance), mask);
        using var labels = new Mat();
        using var stats = new Mat();
        using var centroids = new Mat();
        var count = Cv2.ConnectedComponentsWithStats(mask, labels, stats, centroids);
        // Label 0 is the background.
        var (bar, area) = (0, 0);
        for (var label = 1; label < count; label++)
        {
            if (stats.At<int>(label, (int)ConnectedComponentsTypes.Area) > area)
                (bar, area) = (label, stats.At<int>(label, (int)ConnectedComponentsTypes.Area));
        }
        if (area < MinPixels)
            return new MeterReading(default, 0);
        var box = new DetectionBox(true, stats.At<int>(bar, (int)ConnectedComponentsTypes.Left), stats.At<int>(bar, (int)ConnectedComponentsTypes.Top),
            stats.At<int>(bar, (int)ConnectedComponentsTypes.Width), stats.At<int>(bar, (int)ConnectedComponentsTypes.Height));
        return new MeterReading(box, Fill(box, meter));
    }
}
