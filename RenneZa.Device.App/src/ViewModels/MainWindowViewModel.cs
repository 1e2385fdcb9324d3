/*
 * Supplies the main window's title and its pages. Each page is resolved once from the Ioc
 * container when this view model is built, so a missing registration throws at that point.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.ViewModels;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The main window: it hosts the program's pages.
/// </summary>
public class MainWindowViewModel : ViewModelBase
{
    public string Title => "RenneZa Device App";

    public ConnectedDeviceListViewModel ConnectedDeviceList { get; } = Ioc.Default.GetRequiredService<ConnectedDeviceListViewModel>();
    public TagListViewModel TagList { get; } = Ioc.Default.GetRequiredService<TagListViewModel>();
    public OfflineDeviceListViewModel OfflineDeviceList { get; } = Ioc.Default.GetRequiredService<OfflineDeviceListViewModel>();
    public SettingsViewModel Settings { get; } = Ioc.Default.GetRequiredService<SettingsViewModel>();
    public AboutViewModel AboutViewModel { get; } = Ioc.Default.GetRequiredService<AboutViewModel>();
}
