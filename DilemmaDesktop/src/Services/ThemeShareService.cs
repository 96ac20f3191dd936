/*
 * Writes and reads shareable theme files as indented, camel-cased JSON that holds a
 * ThemeSharePackage. Save copies the theme fields from UiSettings through the ThemeManager
 * normalizers and local accent and appearance normalizers, and stamps the current format and
 * version. Load parses the file and rejects a wrong format or an unsupported version with
 * InvalidDataException. It then normalizes every field again, so the returned package holds only
 * accepted accents, appearances, directions, panel modes and #RRGGBB colors.
 */
using System.IO;
using System.Text.Json;
using DilemmaDesktop.Models;

namespace DilemmaDesktop.Services;

/// <summary>
/// The initializers stay in place for any property missing from the JSON. So a file with no format
/// field passes the format check, and one with no version field loads as version 1.
/// </summary>
public sealed class ThemeSharePackage
{
    public string Format { get; set; } = "DilemmaTheme";
    public int Version { get; set; } = 1;
    public string Accent { get; set; } = "orange";
    public string Appearance { get; set; } = "custom";
    public string GradientColor1 { get; set; } = "#0C0F13";
    public string GradientColor2 { get; set; } = "#3A2108";
    public string GradientDirection { get; set; } = "top_left_bottom_right";
    public string PanelBackground { get; set; } = "opaque";
    public string DetectionBoxColor { get; set; } = "#FF0000";
}

public static class ThemeShareService
{
    private const string FileFormat = "DilemmaTheme";
    /// <summary>
    /// Save writes version 2, and Load accepts versions 1 through 2.
    /// </summary>
    private const int CurrentVersion = 2;

    /// <summary>
    /// Case-insensitive names let both "accent" and "Accent" keys deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Throws for a blank path or null settings. File.WriteAllText replaces any existing file at
    /// the path.
    /// </summary>
    public static void Save(string path, UiSettings settings)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A theme file path is required.", nameof(path));
        }
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        var package = new ThemeSharePackage
        {
            Format = FileFormat,
            Version = CurrentVersion,
            Accent = NormalizeAccent(settings.Accent),
            Appearance = NormalizeAppearance(settings.Appearance),
            GradientColor1 = ThemeManager.NormalizeColor(
                settings.CustomGradientColor1,
                ThemeManager.DefaultGradientColor1),
            GradientColor2 = ThemeManager.NormalizeColor(
                settings.CustomGradientColor2,
                ThemeManager.DefaultGradientColor2),
            GradientDirection = ThemeManager.NormalizeDirection(settings.CustomGradientDirection),
            PanelBackground = ThemeManager.NormalizeCustomPanelBackground(settings.CustomPanelBackground),
            DetectionBoxColor = ThemeManager.NormalizeColor(
                settings.DetectionBoxColor,
                ThemeManager.DefaultDetectionBoxColor)
        };

        var json = JsonSerializer.Serialize(package, JsonOptions);
        File.WriteAllText(path, json);
    }

    public static ThemeSharePackage Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A theme file path is required.", nameof(path));
        }

        ThemeSharePackage package;
        // Only JsonException is wrapped. File I/O errors such as a missing file propagate
        // unchanged, and a JSON null literal yields the InvalidDataException thrown inside.
        try
        {
            package = JsonSerializer.Deserialize<ThemeSharePackage>(File.ReadAllText(path), JsonOptions)
                ?? throw new InvalidDataException("The theme file is empty or invalid.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("This is not a valid Dilemma theme file.", ex);
        }

        if (!string.Equals(package.Format, FileFormat, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("This file is not a Dilemma theme.");
        }
        // Example: version 0 or 3 is rejected, and version 1 or 2 passes.
        if (package.Version is < 1 or > CurrentVersion)
        {
            throw new InvalidDataException(
                $"Theme version {package.Version} is not supported by this version of Dilemma.");
        }

        package.Accent = NormalizeAccent(package.Accent);
        package.Appearance = NormalizeAppearance(package.Appearance);
        package.GradientColor1 = ThemeManager.NormalizeColor(
            package.GradientColor1,
            ThemeManager.DefaultGradientColor1);
        package.GradientColor2 = ThemeManager.NormalizeColor(
            package.GradientColor2,
            ThemeManager.DefaultGradientColor2);
        package.GradientDirection = ThemeManager.NormalizeDirection(package.GradientDirection);
        package.PanelBackground = ThemeManager.NormalizeCustomPanelBackground(package.PanelBackground);
        package.DetectionBoxColor = ThemeManager.NormalizeColor(
            package.DetectionBoxColor,
            ThemeManager.DefaultDetectionBoxColor);
        // All fields have been reset to accepted values above. Example: accent "Teal" comes back
        // as "orange", and direction "diagonal" as "top_left_bottom_right".
        return package;
    }

    /// <summary>
    /// Accepts the same five names as ThemeManager's accent table, ignoring surrounding spaces and
    /// case. Anything else becomes "orange".
    /// </summary>
    private static string NormalizeAccent(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "orange" or "red" or "blue" or "purple" or "green" ? normalized : "orange";
    }

    /// <summary>
    /// Unknown values become "custom" here, although ThemeManager.Apply would treat them as the
    /// dark palette.
    /// </summary>
    private static string NormalizeAppearance(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "dark" or "light" or "black" or "custom" ? normalized : "custom";
    }
}
