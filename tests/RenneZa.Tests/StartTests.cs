/*
 * Checks the start of the device app in a headless desktop lifetime. The splash window must hand
 * over to a MainWindow that becomes the active window. Each saved AutoStartMode must open its own
 * device window, owned by the main window, once StartFindingDevices runs. Both tests change the
 * saved settings and restore them afterwards.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using RenneZa.Core.App.Helpers;
using RenneZa.Device.App;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using static RenneZa.Tests.Ui;

namespace RenneZa.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task SplashRunsTheStartUpJobsThenTheMainWindowShows()
    {
        // At test start the lifetime's MainWindow is still the splash window. It is replaced once
        // the start-up jobs finish.
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var splash = Assert.IsType<SplashScreenWindow>(desktop.MainWindow);
        // Nothing opens over the main window at this start (left saved: the start reads it after the main window shows).
        await SaveAutoStartMode(AutoStartMode.Disabled);
        splash.Show();
        try
        {
            await Until(() => desktop.MainWindow is MainWindow);

            var mainWindow = Assert.IsType<MainWindow>(desktop.MainWindow);
            Assert.IsType<MainWindowViewModel>(mainWindow.DataContext);
            // The main window must also be what WindowHelper reports as active, and the splash
            // must be hidden.
            Assert.Same(mainWindow, WindowHelper.GetActiveWindow());
            Assert.False(splash.IsVisible);
        }
        finally { desktop.MainWindow?.Hide(); }
    }

    /// <summary>
    /// Read-modify-write of the whole settings object, so only AutoStartMode changes.
    /// </summary>
    private static async Task SaveAutoStartMode(AutoStartMode mode)
    {
        var settings = await Get<IApplicationSettingsService>().GetApplicationSettings();
        settings.AutoStartMode = mode;
        await Get<IApplicationSettingsService>().SaveApplicationSettings(settings);
    }

    [AvaloniaFact]
    public async Task EachAtStartModeOpensItsOwnWindowOfTheDevicesPageAtStart()
    {
        var saved = (await Get<IApplicationSettingsService>().GetApplicationSettings()).AutoStartMode;
        try
        {
            // Each mode is paired with the window type it should open. Disabled expects none, so
            // SingleOrDefault must give null.
            foreach (var (mode, opens) in new (AutoStartMode, Type?)[]
                     { (AutoStartMode.Discovery, typeof(DiscoveredDeviceListWindow)), (AutoStartMode.ManualInput, typeof(ManualDeviceEntryListWindow)), (AutoStartMode.Disabled, null) })
            {
                await SaveAutoStartMode(mode);
                var mainWindow = App.CreateMainWindow();
                try
                {
                    mainWindow.Show();

                    await App.StartFindingDevices(mainWindow);
                    Dispatcher.UIThread.RunJobs();

                    // SingleOrDefault throws if more than one window is owned, so the check also
                    // requires at most one.
                    var opened = Windows.Where(x => x.Owner == mainWindow).ToList();
                    Assert.Equal(opens, opened.SingleOrDefault()?.GetType());
                }
                finally
                {
                    // Owned windows are closed before their owner so none is left for the next
                    // mode.
                    Windows.Where(x => x.Owner == mainWindow).ToList().ForEach(x => x.Close());
                    mainWindow.Close();
                }
            }
        }
        finally { await SaveAutoStartMode(saved); }
    }
}
