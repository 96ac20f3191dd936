namespace DilemmaDesktop.NativeRuntime.Controller;

public static class ControllerNames
{
    private static readonly Dictionary<string, PadButton> Names = Enum.GetValues<PadButton>()
        .Where(b => b != PadButton.None)
        .ToDictionary(b => b.ToString(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The PadButton name in any case; unknown, empty or null is None.
    /// </summary>
    public static PadButton Button(string? name)
        => Names.TryGetValue((name ?? string.Empty).Trim(), out var button) ? button : PadButton.None;
}
