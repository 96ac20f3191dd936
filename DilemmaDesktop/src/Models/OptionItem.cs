namespace DilemmaDesktop.Models;

public sealed record OptionItem(string Label, string Value);
