namespace ZALDEREL.Checklist.App.Models;

/// <summary>
/// One choice in a list: the value it selects and the label shown for it.
/// </summary>
public sealed record SelectionOption<T>(T Value, string Label);
