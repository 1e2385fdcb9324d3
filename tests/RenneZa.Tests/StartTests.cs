using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using RenneZa.Core.App.Helpers;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void AppBuildsTheMainWindowAndTracksItOnceShown()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var mainWindow = desktop.MainWindow!;
        mainWindow.Show();

        Assert.IsType<MainWindowViewModel>(mainWindow.DataContext);
        Assert.Same(mainWindow, WindowHelper.GetActiveWindow());
        mainWindow.Hide();
    }
}
