/*
 * Drives the help list, the about box, the application log and the device debug window through the
 * program's own windows and view models, with one StandInHost unit for the device tests. Log tests
 * add NLog's LogService target first, then load and register ApplicationLogViewModel and
 * unregister it in finally. WaitFor polls a value while running UI jobs, for results that arrive
 * later. The debug test changes a saved setting and reboots the unit, so it restores the setting
 * and waits for the unit to answer again before it ends.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DeviceStandIn;
using NLog;
using NLog.Config;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using Velopack;

namespace RenneZa.Tests;

/// <summary>
/// One stand-in unit of its own (127.0.20.2) for the device debug window.
/// </summary>
public sealed class DebugStandInUnit : IDisposable
{
    public StandInHost Host { get; } = new(1, IPAddress.Parse("127.0.20.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));
    public void Dispose() => Host.Dispose();
}

public class HelpLogDebugTests(DebugStandInUnit unit) : IClassFixture<DebugStandInUnit>
{
    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>
    /// The in-memory target of the program's nlog.config (001), which the test host does not load.
    /// </summary>
    private static void UseLogServiceTarget()
    {
        // An existing configuration is kept, so its other targets stay in place.
        var config = LogManager.Configuration ?? new LoggingConfiguration();
        // Tests call this repeatedly; the check stops a second LogService target being added.
        if (config.AllTargets.OfType<LogService>().Any())
            return;
        // Only levels Info to Fatal reach the target, so the errors the tests look for arrive
        // there and Debug or Trace entries do not.
        config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, new LogService { Name = "memory" });
        // Assigning the configuration makes NLog apply it, new rule included.
        LogManager.Configuration = config;
    }

    private static async Task<T> WaitFor<T>(Func<T?> value) where T : class
    {
        // Up to 200 polls 25 ms apart, about 5 seconds, with UI jobs run between.
        for (var i = 0; i < 200 && value() is null; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        // A value still null fails the test here; otherwise it is returned as T.
        return Assert.IsAssignableFrom<T>(value());
    }

    /// <summary>
    /// The cast holds only for async relay commands; awaiting ExecuteAsync waits for the whole
    /// command.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand command) => ((IAsyncRelayCommand)command).ExecuteAsync(null);

    [AvaloniaFact]
    public async Task F1OpensTheHelpListAndATopicShowsTheProgramsFolders()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var main = App.CreateMainWindow();
        main.Show();
        try
        {
            // F1 reaches the main window through the key listener; the task it returns is awaited
            // only after the help window is closed.
            var shown = Get<IKeyListenerService>().HandleKeyDown(main, Key.F1, KeyModifiers.None);
            var window = await WaitFor(() => desktop.Windows.OfType<HelpListWindow>().FirstOrDefault());
            var help = await WaitFor(() => (window.DataContext as HelpListViewModel)?.SelectedHelp);
            var text = await WaitFor(() => help.MarkdownText);

            Assert.Equal("application_files.md", help.HelpModel!.MarkdownFile);
            // The folder placeholders in the markdown are filled in: the log folder path follows
            // "> " and no "> {" remains.
            Assert.Contains("> " + Path.Combine(DirectoryHelper.VikingAppDirectory, "Logs"), text);
            Assert.DoesNotContain("> {", text);
            window.Close();
            await shown;
        }
        finally
        {
            // Closing the main window closes the help list it owns.
            main.Close();
        }
    }

    [AvaloniaFact]
    public async Task AboutListsTheProductsOfTheAssetsAndTheEulaShowsTheVersion()
    {
        // What the program does at start (Program.Main), so the version has its locator.
        VelopackApp.Build().Run();
        var about = Get<MainWindowViewModel>().AboutViewModel;

        await about.LoadAsync();

        Assert.Contains(about.SupportedProducts!, x => x.Name == "E16IP Entry Phone");
        Assert.Contains($"version {Get<IAppDetailService>().GetAppVersion()}", about.EulaText);
        Assert.False(string.IsNullOrEmpty(about.LicensesText));
    }

    [AvaloniaFact]
    public async Task AnErrorLoggedByAServiceShowsInTheApplicationLogAndItsLevelFilter()
    {
        UseLogServiceTarget();
        var log = Get<ApplicationLogViewModel>();
        await log.LoadAsync();
        log.Register();
        try
        {
            var session = Get<ProgressBarModel>();
            // The task throws, which WhenAllAsync must log as an error with the task's name as
            // message and ProgressBar as source.
            session.ProgressTasks.Add(new ProgressTask(() => throw new IOException("unit offline"), "Read the unit"));

            await Get<IProgressBarService>().WhenAllAsync(session, CancellationToken.None);
            // The row arrives asynchronously, so it is polled for before the filter is set.
            await WaitFor(() => log.FullBaseList.FirstOrDefault(x => x.Message == "Read the unit"));
            // The Error filter keeps the failed task's row and drops rows of every other level.
            log.LevelFilter.FilterValue = NLog.LogLevel.Error;
            log.LevelFilter.Apply();

            var row = Assert.Single(log.FilteredBaseList, x => x.Message == "Read the unit");
            Assert.Equal("ProgressBar", row.Source);
            Assert.All(log.FilteredBaseList, x => Assert.Equal(NLog.LogLevel.Error, x.LogLevel));
        }
        finally
        {
            // Pairs with Register even when an assertion fails.
            log.UnRegister();
        }
    }

    [AvaloniaFact]
    public async Task AnOptionSetOnAUnitWhoseLinkIsGoneShowsTheErrorInTheApplicationLog()
    {
        UseLogServiceTarget();
        var model = ConnectedDevicesPageTests.Model(unit.Host.Devices[0]);
        var communication = Get<IGenericDeviceCommunicationService>();
        var log = Get<ApplicationLogViewModel>();
        await log.LoadAsync();
        log.Register();
        try
        {
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, await communication.Connect(model));
            var eventLog = Get<EventLogViewModel>();
            // The event log view loads while the link is up; the link is then dropped, so the
            // option change that follows finds no socket.
            eventLog.Device = model;
            await eventLog.LoadAsync();
            await communication.Disconnect(model);

            // Toggling the option runs OnLogDialPadErrorsChanged, whose failure is logged with
            // that name as source.
            eventLog.LogDialPadErrors = !eventLog.LogDialPadErrors;

            var row = await WaitFor(() => log.FullBaseList.FirstOrDefault(x => x.Source == "OnLogDialPadErrorsChanged"));
            Assert.Contains("Device socket is null", row.Message);
        }
        finally
        {
            log.UnRegister();
            // Disconnecting again covers an assertion that stopped the test before the first
            // disconnect.
            await communication.Disconnect(model);
        }
    }

    [AvaloniaFact]
    public async Task TheDebugWindowWritesAnEepromByteReadsItBackSendsARawCommandAndRebootsTheUnit()
    {
        UseLogServiceTarget();
        var standIn = unit.Host.Devices[0];
        var model = new DeviceModel(new DiscoveredDevice
        {
            DisplayName = standIn.Name, Family = standIn.Family, IPAddress = standIn.Address.ToString(), Port = standIn.Port,
            MACAddress = string.Join(":", standIn.Mac.ToUpperInvariant().Chunk(2).Select(x => new string(x)))
        });
        var communication = Get<IGenericDeviceCommunicationService>();
        var debug = Get<DeviceDebugViewModel>();
        var settings = Get<IApplicationSettingsService>();
        var saved = await settings.GetApplicationSettings();
        // Kept to be put back in finally, as saved settings outlast this test.
        var reconnectOnReboot = saved.IsReconnectOnRebootEnabled;
        saved.IsReconnectOnRebootEnabled = true;
        await settings.SaveApplicationSettings(saved);
        try
        {
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, await communication.Connect(model));
            await debug.LoadAsync();
            debug.Register();
            debug.SelectedDevice = model;

            // Writes 0x5A at EEPROM address 0xF0, clears the text, then reads the address back, so
            // the text can come only from the read.
            debug.SelectedEepromAddress = "F0";
            debug.EepromValue.Text = "5A";
            await Run(debug.WriteEepromCommand);
            debug.EepromValue.Text = null;
            await Run(debug.ReadEepromCommand);
            // "ID" is sent raw; its answer is logged as "ID -> " plus the reply, which holds the
            // unit's MAC between semicolons.
            debug.IpCommand = "ID";
            await Run(debug.SendIpCommandCommand);

            Assert.Equal((byte)0x5A, standIn.EE[0xF0]);
            Assert.Equal("5A", debug.EepromValue.Text);
            var answer = await WaitFor(() => debug.Logs.FirstOrDefault(x => x.Message.StartsWith("ID -> ")));
            Assert.Contains($";{standIn.Mac};", answer.Message);

            // Reboot Unit does what the page's reboot does: the unit is rebooting, to be connected again as the setting says.
            await Run(debug.RebootUnitCommand);
            // The model shows Rebooting and is flagged to reconnect because the setting was turned
            // on, and the debug view no longer counts as connected.
            Assert.Equal(DeviceStatus.Rebooting, model.DeviceStatus);
            Assert.True(model.ConnectAfterReboot);
            Assert.False(debug.IsConnected);
        }
        finally
        {
            saved.IsReconnectOnRebootEnabled = reconnectOnReboot;
            await settings.SaveApplicationSettings(saved);
            debug.UnRegister();
            await communication.Disconnect(model);
            // The unit answers again after its restart, for the class's other tests.
            for (var attempt = 0; attempt < 40 && await communication.Connect(model) != DeviceStatus.AuthenticatedButNotAccessControlCode; attempt++)
                await Task.Delay(250);
            await communication.Disconnect(model);
        }
    }
}
