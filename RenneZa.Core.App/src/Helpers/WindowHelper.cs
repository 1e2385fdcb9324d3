/*
 * Looks up windows of a classic desktop lifetime; under any other lifetime, or with no current
 * Application, each lookup returns null. GetActiveWindow asks the IWindowService in Ioc.Default
 * for each window's session information. That service must be registered first, or
 * GetRequiredService throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.Linq;
using RenneZa.Core.App.Services;
namespace RenneZa.Core.App.Helpers;

public static class WindowHelper
{
    public static Window? GetActiveWindow()
    {

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopApp)
        {
            var windowService = Ioc.Default.GetRequiredService<IWindowService>();

            // Windows with no session CreatedDate, and one being closed, are left out. Of the rest, an active window
            // comes first, then the newest one.
            return desktopApp.Windows
                .Select(x => new { Window = x, CreatedDate = windowService.GetWindowSessionInformation(x)?.CreatedDate })
                .Where(x => x.CreatedDate != null && x.Window.IsVisible)
                .OrderByDescending(x => x.Window.IsActive)
                .ThenByDescending(x => x.CreatedDate)
                .FirstOrDefault()?.Window;
        }
        return null;
    }
    public static Window? GetMainWindow()
    {
        return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    public static Window? GetMatchingWindow(Window window)
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopApp)
        {
            // The runtime types must be equal, so a subclass window does not match its base type,
            // and the result may be the given window itself.
            return desktopApp.Windows
                .FirstOrDefault(x => x.GetType() == window.GetType());
        }
        return null;
    }
}
