/*
 * Applies a named accent and appearance to the running WPF application by replacing brush entries
 * in Application.Current.Resources, so it needs Application.Current to be non-null. Apply first
 * resolves the accent color and derives two translucent variants. It then fills the same set of
 * resource keys from one of four branches: custom builds a gradient background from user colors,
 * light and black use fixed palettes, and every other value gets the default dark palette. The
 * public Normalize and Create helpers map free-form user input onto the accepted values and
 * colors. That lets saved settings and shared theme files be checked against the same rules Apply
 * uses.
 */
using System.IO.MemoryMappedFiles;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NAudio.Wave;
using OpenCvSharp;

namespace DilemmaDesktop.Services;

public static class ThemeManager
{
    /// <summary>
    /// These defaults are the fallbacks when custom-mode arguments are null or fail to parse, and
    /// the values the normalizers return for unknown input.
    /// </summary>
    public const string DefaultGradientColor1 = "#0C0F13";
    public const string DefaultGradientColor2 = "#3A2108";
    public const string DefaultGradientDirection = "top_left_bottom_right";
    public const string DefaultCustomPanelBackground = "opaque";
    public const string DefaultDetectionBoxColor = "#FF0000";

    /// <summary>
    /// The optional gradient and panel arguments are read only when appearance is "custom". A null
    /// appearance fails every comparison and lands in the default dark branch.
    /// </summary>
    public static void Apply(
        string accentName,
        string appearance,
        string? gradientColor1 = null,
        string? gradientColor2 = null,
        string? gradientDirection = null,
        string? customPanelBackground = null)
    {
        var resources = System.Windows.Application.Current.Resources;

        // A null name becomes an empty key because Dictionary lookups throw on null. The lookup
        // ignores case through the dictionary's comparer, and any unknown name falls back to
        // orange.
        var accent = Accents.TryGetValue(accentName ?? string.Empty, out var configured)
            ? configured
            : Accents["orange"];

        resources["AccentBrush"] = new System.Windows.Media.SolidColorBrush(accent);
        // Alpha 44 of 255 is about 17% opacity, and the selection brush's 112 is about 44%.
        // Example: orange becomes ARGB (44, 244, 165, 51).
        resources["AccentSoftBrush"] = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(44, accent.R, accent.G, accent.B));
        resources["SelectionAccentBrush"] = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(112, accent.R, accent.G, accent.B));

        var lightMode = string.Equals(appearance, "light", StringComparison.OrdinalIgnoreCase);
        var blackMode = string.Equals(appearance, "black", StringComparison.OrdinalIgnoreCase);
        // Custom is tested first, so the light and black flags matter only for other appearance
        // values.
        if (string.Equals(appearance, "custom", StringComparison.OrdinalIgnoreCase))
        {
            // Panels go transparent only when the normalized value is exactly "transparent".
            // Anything else, including null, keeps the opaque panel brushes.
            var transparentPanels = string.Equals(
                NormalizeCustomPanelBackground(customPanelBackground),
                "transparent",
                StringComparison.OrdinalIgnoreCase);

            // Null arguments use the defaults here. Non-null strings that fail to parse are
            // replaced inside CreateGradientBrush via ParseColor.
            resources["BgBrush"] = CreateGradientBrush(
                gradientColor1 ?? DefaultGradientColor1,
                gradientColor2 ?? DefaultGradientColor2,
                gradientDirection ?? DefaultGradientDirection);
            // In custom mode the shell section is transparent whatever the panel setting is.
            resources["ShellSectionBrush"] = System.Windows.Media.Brushes.Transparent;
            // One frozen brush instance is shared by the sidebar, panel and card keys.
            var centeredPanel = CreateCenteredPanelBrush();
            resources["SidebarBrush"] = transparentPanels
                ? System.Windows.Media.Brushes.Transparent
                : centeredPanel;
            resources["PanelBrush"] = transparentPanels
                ? System.Windows.Media.Brushes.Transparent
                : centeredPanel;
            resources["CardBrush"] = transparentPanels
                ? System.Windows.Media.Brushes.Transparent
                : centeredPanel;
            resources["OutputPanelBrush"] = transparentPanels
                ? System.Windows.Media.Brushes.Transparent
                : Brush("#FF080808");
            resources["OutputPanelBevelTopLeftBrush"] = transparentPanels
                ? System.Windows.Media.Brushes.Transparent
                : Brush("#FF020202");
            resources["OutputPanelBevelBottomRightBrush"] = transparentPanels
                ? System.Windows.Media.Brushes.Transparent
                : Brush("#FF202020");
            resources["Panel2Brush"] = transparentPanels
                ? System.Windows.Media.Brushes.Transparent
                : Brush("#FF111111");
            // The drop-down, border, text, muted and knob brushes keep fixed colors even when
            // panels are transparent.
            resources["DropDownBrush"] = Brush("#FF151A21");
            resources["BorderBrush"] = Brush("#80404A58");
            resources["TextBrush"] = Brush("#F4F6F8");
            resources["MutedBrush"] = Brush("#AEB7C4");
            resources["SliderTrackBrush"] = transparentPanels
                ? System.Windows.Media.Brushes.Transparent
                : Brush("#FF303843");
            // Unlike the other panel-related keys, the scroll thumb stays visible with transparent
            // panels and is only made semi-transparent (alpha B0, 176 of 255).
            resources["ScrollThumbBrush"] = transparentPanels
                ? Brush("#B0687584")
                : Brush("#FF687584");
            resources["ToggleTrackBrush"] = transparentPanels
                ? System.Windows.Media.Brushes.Transparent
                : Brush("#FF444E5A");
            resources["ToggleKnobBrush"] = Brush("#E9EDF2");
        }
        else if (lightMode)
        {
            resources["BgBrush"] = Brush("#EDF1F6");
            resources["SidebarBrush"] = Brush("#F7F9FC");
            resources["ShellSectionBrush"] = Brush("#F7F9FC");
            resources["PanelBrush"] = Brush("#FFFFFF");
            resources["CardBrush"] = Brush("#FFFFFF");
            resources["OutputPanelBrush"] = Brush("#F1F4F8");
            resources["OutputPanelBevelTopLeftBrush"] = Brush("#FFC5CDD7");
            resources["OutputPanelBevelBottomRightBrush"] = Brush("#FFFFFFFF");
            resources["Panel2Brush"] = Brush("#F1F4F8");
            resources["DropDownBrush"] = Brush("#FFFFFFFF");
            resources["BorderBrush"] = Brush("#D4DAE3");
            resources["TextBrush"] = Brush("#18202B");
            resources["MutedBrush"] = Brush("#657184");
            resources["SliderTrackBrush"] = Brush("#D8DDE5");
            resources["ScrollThumbBrush"] = Brush("#A8B1BE");
            resources["ToggleTrackBrush"] = Brush("#D8DDE5");
            resources["ToggleKnobBrush"] = Brush("#FFFFFF");
        }
        else if (blackMode)
        {
            resources["BgBrush"] = Brush("#000000");
            resources["ShellSectionBrush"] = Brush("#000000");
            var blackPanel = CreateCenteredPanelBrush();
            resources["SidebarBrush"] = blackPanel;
            resources["PanelBrush"] = blackPanel;
            resources["CardBrush"] = blackPanel;
            resources["OutputPanelBrush"] = Brush("#FF070707");
            resources["OutputPanelBevelTopLeftBrush"] = Brush("#FF010101");
            resources["OutputPanelBevelBottomRightBrush"] = Brush("#FF1C1C1C");
            resources["Panel2Brush"] = Brush("#101010");
            resources["DropDownBrush"] = Brush("#FF0A0A0A");
            resources["BorderBrush"] = Brush("#252525");
            resources["TextBrush"] = Brush("#F4F4F4");
            resources["MutedBrush"] = Brush("#929292");
            resources["SliderTrackBrush"] = Brush("#242424");
            resources["ScrollThumbBrush"] = Brush("#565656");
            resources["ToggleTrackBrush"] = Brush("#303030");
            resources["ToggleKnobBrush"] = Brush("#D8D8D8");
        }
        else
        {
            // This branch covers "dark", null and every unrecognized appearance. Its background is
            // a solid brush of the first default gradient color, not a gradient.
            resources["BgBrush"] = Brush(DefaultGradientColor1);
            resources["ShellSectionBrush"] = Brush("#10141A");
            var panel = CreateCenteredPanelBrush();
            resources["SidebarBrush"] = panel;
            resources["PanelBrush"] = panel;
            resources["CardBrush"] = panel;
            resources["OutputPanelBrush"] = Brush("#FF090B0E");
            resources["OutputPanelBevelTopLeftBrush"] = Brush("#FF030405");
            resources["OutputPanelBevelBottomRightBrush"] = Brush("#FF20252B");
            resources["Panel2Brush"] = Brush("#1B222B");
            resources["DropDownBrush"] = Brush("#FF151A21");
            resources["BorderBrush"] = Brush("#29313C");
            resources["TextBrush"] = Brush("#F4F6F8");
            resources["MutedBrush"] = Brush("#8E99A8");
            resources["SliderTrackBrush"] = Brush("#303843");
            resources["ScrollThumbBrush"] = Brush("#556170");
            resources["ToggleTrackBrush"] = Brush("#343C47");
            resources["ToggleKnobBrush"] = Brush("#DCE2E9");
        }
    }

    /// <summary>
    /// Keys ignore case, so "Blue" and "BLUE" both resolve. These are the same five names
    /// ThemeShareService accepts as accents.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.Color> Accents = new(StringComparer.OrdinalIgnoreCase)
    {
        ["orange"] = System.Windows.Media.Color.FromRgb(244, 165, 51),
        ["red"] = System.Windows.Media.Color.FromRgb(218, 54, 54),
        ["blue"] = System.Windows.Media.Color.FromRgb(63, 130, 255),
        ["purple"] = System.Windows.Media.Color.FromRgb(154, 99, 255),
        ["green"] = System.Windows.Media.Color.FromRgb(49, 185, 119)
    };

    /// <summary>
    /// Each call builds a new radial brush. It runs from near-black at the center to #171717 at the
    /// edge, and its center and radii are relative to the painted element's bounding box, so the
    /// shading scales with each element. Freezing it makes it read-only, so one instance can be
    /// assigned to several resource keys.
    /// </summary>
    public static System.Windows.Media.RadialGradientBrush CreateCenteredPanelBrush()
    {
        var brush = new System.Windows.Media.RadialGradientBrush
        {
            Center = new System.Windows.Point(0.5, 0.5),
            GradientOrigin = new System.Windows.Point(0.5, 0.5),
            RadiusX = 0.86,
            RadiusY = 0.78,
            MappingMode = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox
        };

        brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF050505"), 0.00));
        brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF070707"), 0.44));
        brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0B0B0B"), 0.70));
        brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF111111"), 0.88));
        brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF171717"), 1.00));
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }

    public static System.Windows.Media.LinearGradientBrush CreateGradientBrush(
        string color1,
        string color2,
        string direction)
    {
        var firstColor = ParseColor(color1, DefaultGradientColor1);
        var secondColor = ParseColor(color2, DefaultGradientColor2);
        // The direction is normalized first, so spelling variants match these cases. The fallback
        // arm covers "top_left_bottom_right" and any unknown input, mapping to a gradient from
        // (0,0) to (1,1).
        var (start, end) = NormalizeDirection(direction) switch
        {
            "left_right" => (new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5)),
            "right_left" => (new System.Windows.Point(1, 0.5), new System.Windows.Point(0, 0.5)),
            "top_bottom" => (new System.Windows.Point(0.5, 0), new System.Windows.Point(0.5, 1)),
            "bottom_top" => (new System.Windows.Point(0.5, 1), new System.Windows.Point(0.5, 0)),
            "bottom_left_top_right" => (new System.Windows.Point(0, 1), new System.Windows.Point(1, 0)),
            "top_right_bottom_left" => (new System.Windows.Point(1, 0), new System.Windows.Point(0, 1)),
            _ => (new System.Windows.Point(0, 0), new System.Windows.Point(1, 1))
        };

        var brush = new System.Windows.Media.LinearGradientBrush(firstColor, secondColor, start, end);
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }

    public static string NormalizeDirection(string direction)
    {
        // Example: " Bottom Left-Top Right " trims to "Bottom Left-Top Right", lowercases, and
        // turns hyphens and spaces into underscores, giving "bottom_left_top_right". Any result
        // outside the seven accepted names becomes the default direction.
        var normalized = (direction ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return normalized switch
        {
            "left_right" or "right_left" or "top_bottom" or "bottom_top"
                or DefaultGradientDirection or "bottom_left_top_right" or "top_right_bottom_left" => normalized,
            _ => DefaultGradientDirection
        };
    }

    public static string NormalizeCustomPanelBackground(string? value)
    {
        // Only "transparent", after trimming and lowercasing, survives. Every other value, null
        // included, becomes "opaque".
        return (value ?? string.Empty).Trim().ToLowerInvariant() == "transparent"
            ? "transparent"
            : DefaultCustomPanelBackground;
    }

    /// <summary>
    /// Returns uppercase #RRGGBB with alpha dropped. Example: "#80ff0000" and "red" both give
    /// "#FF0000", and an unparsable value gives the fallback in the same form.
    /// </summary>
    public static string NormalizeColor(string? value, string fallback)
    {
        var color = ParseColor(value, fallback);
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// The result is always fully opaque because only R, G and B are copied. Empty or unparsable
    /// input uses the fallback, which is not guarded, so the fallback must itself be a valid color
    /// string.
    /// </summary>
    private static System.Windows.Media.Color ParseColor(string? value, string fallback)
    {
        try
        {
            var parsed = System.Windows.Media.ColorConverter.ConvertFromString(value ?? string.Empty);
            if (parsed is System.Windows.Media.Color color)
            {
                return System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
            }
        }
        catch
        {
            // Invalid user edits fall back to the supplied default color.
        }

        var fallbackColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fallback);
        return System.Windows.Media.Color.FromRgb(fallbackColor.R, fallbackColor.G, fallbackColor.B);
    }

    /// <summary>
    /// The hex must be a valid color string, or ConvertFromString throws. These brushes are not
    /// frozen, unlike the gradient brushes above.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string hex) =>
        new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
}
