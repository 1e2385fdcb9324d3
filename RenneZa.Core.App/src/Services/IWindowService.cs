using Avalonia.Controls;

namespace RenneZa.Core.App.Services;

/// <summary>
/// Keeps a session for every window that has opened, so the newest one can be found.
/// </summary>
public interface IWindowService
{
    WindowSessionInformation? GetWindowSessionInformation(Window window);
}

public class WindowSessionInformation
{
    public DateTime? CreatedDate { get; init; }
}
