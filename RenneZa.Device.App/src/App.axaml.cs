/*
 * Starts the desktop program. It builds the dependency container, hands it to Ioc.Default, and
 * shows a splash window. The splash's queued jobs start the license session, apply the saved
 * theme, start device discovery and load the firmware index. A last job opens the main window,
 * closes the splash and begins finding devices as the settings ask. Services and sessions are
 * singletons, while models, windows, views and view models are transient and built anew on each
 * request.
 */
using AsyncImageLoader;
using AsyncImageLoader.Loaders;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Core.App.ViewModels;
using RenneZa.Core.App.Views;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Validator;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App;

public partial class App : Application
{
    /// <summary>
    /// This is set once the framework has initialized, and it is null until then despite its type.
    /// </summary>
    public IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The container is ready before any view model exists: ViewModelBase resolves its services
        // in its constructor.
        Services = ConfigureServices();
        // Ioc.Default takes a provider only once, so this method must run a single time per
        // process.
        Ioc.Default.ConfigureServices(Services);
        // Created now so that every window opening from here on gets a session, the main one too.
        Services.GetRequiredService<IWindowService>();

        // Other lifetimes get no splash, no jobs and no main window from this method.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The start-up jobs run behind the splash window; the main window replaces it once
            // they are done.
            var splash = Services.GetRequiredService<SplashScreenViewModel>();
            // The window's DataContext is the same view model the jobs are added to, so messages
            // set by the jobs show on the splash.
            var splashWindow = new SplashScreenWindow { DataContext = splash };
            desktop.MainWindow = splashWindow;
            AddStartupJobs(splash);
            // This job is queued after the start-up jobs added just above.
            splash.AddJob(async () =>
            {
                var mainWindow = CreateMainWindow();
                // The main window role moves to the new window, and that window is shown before
                // the splash closes, so an open main window exists at every step.
                desktop.MainWindow = mainWindow;
                mainWindow.Show();
                splashWindow.Close();
                // This is awaited last, once the main window is on screen and the splash is
                // closed.
                await StartFindingDevices(mainWindow);
            });
            // The jobs wait for the splash window to open, so the splash is on screen while they
            // run.
            splashWindow.Opened += (_, _) => splash.RunJobs();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void AddStartupJobs(SplashScreenViewModel splash)
    {
        // The license session job is queued first, ahead of settings, discovery and the firmware
        // index.
        splash.AddJob(() => Services.GetRequiredService<ILicenseSession>().StartSession());
        splash.AddJob(async () =>
        {
            // Each job sets the splash message before its work, so the splash names the step in
            // progress.
            splash.Message = "Loading settings...";
            var settings = await Services.GetRequiredService<IApplicationSettingsService>().GetApplicationSettings();
            // SelectedTheme is compared with each variant's name. A value that matches none of
            // Default, Light and Dark, or a null value, keeps the current theme.
            RequestedThemeVariant = new[] { ThemeVariant.Default, ThemeVariant.Light, ThemeVariant.Dark }
                .FirstOrDefault(x => x.ToString() == settings.SelectedTheme) ?? RequestedThemeVariant;
        });
        splash.AddJob(() =>
        {
            splash.Message = "Looking for devices...";
            // The service is resolved only to construct the singleton before discovery begins, and
            // the instance itself is not kept here.
            Services.GetRequiredService<IDeviceWatchService>();
            Services.GetRequiredService<IDiscoveredDeviceSession>().StartDiscovery(DiscoveryScanSeconds);
            return Task.CompletedTask;
        });
        splash.AddJob(async () =>
        {
            // A server that cannot be reached is only warned about (the index stays empty).
            splash.Message = "Loading the firmware index...";
            await Services.GetRequiredService<IDeviceFirmwareService>().GetOnlineFirmwareIndex();
        });
    }

    /// <summary>
    /// How long one round of the continuous mDNS scan listens.
    /// </summary>
    private const int DiscoveryScanSeconds = 10;

    /// <summary>
    /// The main window with its view model, registered for notifications and loading.
    /// </summary>
    public static MainWindow CreateMainWindow()
    {
        // MainWindow is transient, registered by the type loop in ConfigureServices, so every call
        // builds a new window and view model.
        var mainWindow = Ioc.Default.GetRequiredService<MainWindow>();
        // The view model is set before registration. StartFindingDevices later casts this
        // DataContext back to MainWindowViewModel.
        mainWindow.DataContext = Ioc.Default.GetRequiredService<MainWindowViewModel>();
        // Without this registration, no toast could appear on this window.
        Ioc.Default.GetRequiredService<INotificationService>().RegisterWindow(mainWindow);
        mainWindow.RegisterAndLoad();
        return mainWindow;
    }

    /// <summary>
    /// Begins finding devices as the settings page's "At start" says: its connected devices page opens
    /// the Discover Devices or the Manual Input window, or neither when it is Disabled.
    /// </summary>
    public static async Task StartFindingDevices(MainWindow mainWindow)
    {
        // This throws if the window's DataContext is not a MainWindowViewModel, so the window
        // should come from CreateMainWindow.
        var page = ((MainWindowViewModel)mainWindow.DataContext!).ConnectedDeviceList;
        // The settings are read again here rather than taken from the splash job.
        var settings = await Ioc.Default.GetRequiredService<IApplicationSettingsService>().GetApplicationSettings();
        // Other values give null, and the null-conditional call below then does nothing.
        var command = settings.AutoStartMode switch
        {
            AutoStartMode.Discovery => page.OpenDiscoveredDevicesCommand,
            AutoStartMode.ManualInput => page.OpenManualDeviceListCommand,
            _ => null
        };
        command?.Execute(null);
    }

    /// <summary>
    /// Builds the container: singletons for services and sessions, and transients for progress
    /// models and every UI type.
    /// </summary>
    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // Each singleton gives one shared instance for the whole run.
        services.AddSingleton<IDefaultDirectory, DefaultDirectory>();
        services.AddSingleton<IWindowService, WindowService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IProgressBarService, ProgressBarService>();
        services.AddSingleton<IAsyncImageLoader, AssetImageLoader>();
        services.AddSingleton<ICompanyService, CompanyService>();
        services.AddSingleton<ILogoProvider, ManagerLogoProvider>();

        // The device layer.
        services.AddSingleton<Mk64CommunicationService>();
        // The concrete service is registered on its own, and both interfaces resolve to it, so
        // callers of either interface share one instance. Registering each interface with the
        // class would create two instances.
        services.AddSingleton<IMk64CommunicationService>(x => x.GetRequiredService<Mk64CommunicationService>());
        services.AddSingleton<IMK64FirmwareUpgradeService>(x => x.GetRequiredService<Mk64CommunicationService>());
        services.AddSingleton<IRC4AValidator, RC4AValidator>();
        services.AddSingleton<IXSeriesValidator, XSeriesValidator>();
        services.AddSingleton<IZSeriesValidator, ZSeriesValidator>();
        services.AddSingleton<IDeviceDiscovery, DeviceDiscovery>();
        services.AddSingleton<IUDPDiscoveryService, UDPDiscoveryService>();
        services.AddSingleton<IIPRangeService, IPRangeService>();
        services.AddSingleton<IRandomPasswordService, RandomPasswordService>();

        // Sessions.
        services.AddSingleton<IDiscoveredDeviceSession, DiscoveredDeviceSession>();
        services.AddSingleton<IConnectedDeviceSession, ConnectedDeviceSession>();
        services.AddSingleton<IDeviceCacheSession, DeviceCacheSession>();
        services.AddSingleton<ICurrentProjectSession, CurrentProjectSession>();
        services.AddSingleton<ILicenseSession, LicenseSession>();
        services.AddSingleton<IUpdateSession, UpdateSession>();

        // The application's services.
        services.AddSingleton<IAppDetailService, AppDetailService>();
        services.AddSingleton<IApplicationSettingsService, ApplicationSettingService>();
        services.AddSingleton<IAvailableIPAddressService, AvailableIPAddressService>();
        services.AddSingleton<ICredentialService, CredentialService>();
        services.AddSingleton<ICsvParameterService, CsvParameterService>();
        services.AddSingleton<IDebugService, DebugService>();
        services.AddSingleton<IDeviceAudioService, DeviceAudioService>();
        services.AddSingleton<IDeviceConnectionCoordinator, DeviceConnectionCoordinator>();
        services.AddSingleton<IDeviceCredentialService, DeviceCredentialService>();
        services.AddSingleton<IDeviceFirmwareService, DeviceFirmwareService>();
        services.AddSingleton<IDeviceParameterListService, DeviceParameterListService>();
        services.AddSingleton<IDeviceParameterService, DeviceParameterService>();
        services.AddSingleton<IDeviceWatchService, DeviceWatchService>();
        services.AddSingleton<IDiagnosticService, DiagnosticService>();
        services.AddSingleton<IEntryCodeCsvService, EntryCodeCsvService>();
        services.AddSingleton<IEntryCodeService, EntryCodeService>();
        services.AddSingleton<IEulaAssetService, EulaAssetService>();
        services.AddSingleton<IEventLogCsvService, EventLogCsvService>();
        services.AddSingleton<IEventLogService, EventLogService>();
        services.AddSingleton<IFactoryResetService, FactoryResetService>();
        services.AddSingleton<IGenericDeviceCommunicationService, GenericDeviceCommunicationService>();
        services.AddSingleton<IHelpMarkdownService, HelpMarkdownService>();
        services.AddSingleton<IIPWriteService, IPWriteService>();
        services.AddSingleton<IKeyCredentialService, KeyCredentialService>();
        services.AddSingleton<IKeyListenerService, KeyListenerService>();
        services.AddSingleton<ILogService, LogService>();
        services.AddSingleton<IManualDeviceEntryService, ManualDeviceEntryService>();
        services.AddSingleton<IMasterPasswordService, MasterPasswordService>();
        services.AddSingleton<IMultiParameterValidator, MultiParameterValidator>();
        services.AddSingleton<IOfflineDeviceService, OfflineDeviceService>();
        services.AddSingleton<IOfflineMigrationService, OfflineMigrationService>();
        services.AddSingleton<IParameterLookupService, ParameterLookupService>();
        services.AddSingleton<IPhoneNumberCsvService, PhoneNumberCsvService>();
        services.AddSingleton<IPhoneNumberWithoutDialCodeCsvService, PhoneNumberWithoutDialCodeCsvService>();
        services.AddSingleton<IPhoneNumberService, PhoneNumberService>();
        services.AddSingleton<IPingService, PingService>();
        services.AddSingleton<IProductService, ProductService>();
        services.AddSingleton<IProjectKeyService, ProjectKeyService>();
        services.AddSingleton<IProjectService, ProjectService>();
        services.AddSingleton<IProjectSummaryService, ProjectSummaryService>();
        services.AddSingleton<ITagService, TagService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IViewAuthorizationService, ViewAuthorizationService>();
        services.AddSingleton<IWirelessRemoteService, WirelessRemoteService>();

        // This is transient, so every progress session gets its own model.
        services.AddTransient<ProgressBarModel>();
        services.AddTransient<AggregateProgressBarModel>();
        services.AddTransient<SplashScreenViewModel>();

        // Every window, view and view model of the program: a new one each time, since a closed
        // window cannot be shown again (the ViewLocator resolves views from here too).
        foreach (var type in new[] { typeof(App).Assembly, typeof(ViewModelBase).Assembly }
                     .SelectMany(x => x.GetTypes())
                     .Where(x => x is { IsAbstract: false, IsGenericTypeDefinition: false, IsPublic: true }
                                 && (typeof(Control).IsAssignableFrom(x) || typeof(ViewModelBase).IsAssignableFrom(x))))
        {
            // IsPublic is true only for top-level public types, so nested types are left out.
            // Abstract classes and open generic definitions cannot be built and are skipped too. A
            // type registered above as well gets a second transient entry, and resolving it
            // returns the last entry.
            services.AddTransient(type);
        }

        // Validation is not requested, so a missing dependency shows only when a type is first
        // resolved.
        return services.BuildServiceProvider();
    }
}
