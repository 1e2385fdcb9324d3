using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using RenneZa.Core.App.Helpers;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;

namespace RenneZa.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task SplashRunsTheStartUpJobsThenTheMainWindowShows()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var splash = Assert.IsType<SplashScreenWindow>(desktop.MainWindow);
        splash.Show();

        for (var i = 0; i < 200 && desktop.MainWindow is not MainWindow; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        var mainWindow = Assert.IsType<MainWindow>(desktop.MainWindow);
        Assert.IsType<MainWindowViewModel>(mainWindow.DataContext);
        Assert.Same(mainWindow, WindowHelper.GetActiveWindow());
        Assert.False(splash.IsVisible);
        mainWindow.Hide();
    }
}
