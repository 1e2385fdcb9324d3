using AsyncImageLoader;
using AsyncImageLoader.Loaders;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Core.App.ViewModels;
using RenneZa.Core.App.Views;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;

namespace RenneZa.Device.App;

public partial class App : Application
{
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
        Ioc.Default.ConfigureServices(Services);
        // Created now so that every window opening from here on gets a session, the main one too.
        Services.GetRequiredService<IWindowService>();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateMainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The main window with its view model, registered for notifications and loading.
    /// </summary>
    public static MainWindow CreateMainWindow()
    {
        var mainWindow = Ioc.Default.GetRequiredService<MainWindow>();
        mainWindow.DataContext = Ioc.Default.GetRequiredService<MainWindowViewModel>();
        Ioc.Default.GetRequiredService<INotificationService>().RegisterWindow(mainWindow);
        mainWindow.RegisterAndLoad();
        return mainWindow;
    }

    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        services.AddSingleton<IDefaultDirectory, DefaultDirectory>();
        services.AddSingleton<IWindowService, WindowService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IProgressBarService, ProgressBarService>();
        services.AddSingleton<IAsyncImageLoader, AssetImageLoader>();
        services.AddSingleton<ICompanyService, CompanyService>();
        services.AddSingleton<ILogoProvider, ManagerLogoProvider>();

        services.AddTransient<ProgressBarModel>();
        services.AddTransient<AggregateProgressBarModel>();
        services.AddTransient<ProgressBarViewModel>();
        services.AddTransient<ProgressBarListViewModel>();
        services.AddTransient<CollapsibleProgressViewModel>();
        services.AddTransient<ProgressBarView>();
        services.AddTransient<ProgressBarListView>();
        services.AddTransient<CollapsibleProgressView>();

        services.AddTransient<MainWindow>();
        services.AddTransient<MainWindowViewModel>();

        return services.BuildServiceProvider();
    }
}
