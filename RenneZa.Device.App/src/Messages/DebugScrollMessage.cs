namespace RenneZa.Device.App.Messages;

/// <summary>
/// A log row the device debug window shows: it scrolls to the row (to the newest one when Value is
/// null) while auto-scroll is on.
/// </summary>
public class DebugScrollMessage(object? value, bool toggleLogAutoScroll)
{
    public object? Value { get; } = value;
    public bool ToggleLogAutoScroll { get; } = toggleLogAutoScroll;
}
