using System.Runtime.CompilerServices;
using Avalonia.Controls;

namespace RenneZa.Core.App.Services;

/// <summary>
/// Gives every window a session when it opens, the main window included.
/// </summary>
public class WindowService : IWindowService
{
    private readonly ConditionalWeakTable<Window, WindowSessionInformation> _sessions = new();

    public WindowService()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
            _sessions.AddOrUpdate(window, new WindowSessionInformation { CreatedDate = DateTime.Now }));
    }

    public WindowSessionInformation? GetWindowSessionInformation(Window window) =>
        _sessions.TryGetValue(window, out var session) ? session : null;
}
