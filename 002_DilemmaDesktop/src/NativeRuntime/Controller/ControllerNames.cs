namespace DilemmaDesktop.NativeRuntime.Controller;

public static class ControllerNames
{
    /// <summary>
    /// PlayStation names (the enum's own) plus the Xbox names of the same buttons. Triggers are
    /// not buttons.
    /// </summary>
    private static readonly Dictionary<string, PadButton> Names = BuildNames();

    /// <summary>
    /// Any case; unknown, empty or null is None.
    /// </summary>
    public static PadButton Button(string? name)
        => Names.TryGetValue((name ?? string.Empty).Trim(), out var button) ? button : PadButton.None;

    private static Dictionary<string, PadButton> BuildNames()
    {
        var names = new Dictionary<string, PadButton>(StringComparer.OrdinalIgnoreCase)
        {
            ["A"] = PadButton.Cross,
            ["B"] = PadButton.Circle,
            ["X"] = PadButton.Square,
            ["Y"] = PadButton.Triangle,
            ["LB"] = PadButton.L1,
            ["RB"] = PadButton.R1,
            ["LS"] = PadButton.L3,
            ["RS"] = PadButton.R3,
            ["Start"] = PadButton.Options,
            ["Menu"] = PadButton.Options,
            ["Back"] = PadButton.Share,
            ["View"] = PadButton.Share,
            ["Create"] = PadButton.Share,
            ["PS"] = PadButton.Guide
        };
        foreach (var button in Enum.GetValues<PadButton>())
        {
            if (button != PadButton.None)
                names[button.ToString()] = button;
        }
        return names;
    }
}
