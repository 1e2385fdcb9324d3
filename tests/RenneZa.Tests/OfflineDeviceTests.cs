using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DeviceStandIn;
using RenneZa.Core.App.Services;
using RenneZa.Device.App;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;

namespace RenneZa.Tests;

/// <summary>
/// The offline product choice's firmware download, from the firmware server stand-in.
/// </summary>
public class OfflineFirmwareDownloadTests : IClassFixture<FirmwareServerFixture>
{
    [AvaloniaFact]
    public async Task DownloadFirmwareKeepsTheProductsNewestUnitFirmwareInTheLocalIndex()
    {
        var firmware = Ioc.Default.GetRequiredService<IDeviceFirmwareService>();
        File.Delete(Path.Combine(Ioc.Default.GetRequiredService<IDefaultDirectory>().AppDirectory, firmware.DirectoryPath, "PIC-K17IP-2.20"));
        var selection = Ioc.Default.GetRequiredService<OfflineConfigurationSelectionViewModel>();
        await selection.LoadAsync();
        selection.SelectedProduct = selection.AvailableProducts.Single(x => x.FirmwareName == "K17IP");

        await ((IAsyncRelayCommand)selection.DownloadFirmwareCommand).ExecuteAsync(null);

        Assert.Contains((await firmware.GetOfflineFirmwareIndex()).FirmwareInformations, x => (x.Name, x.Version) == ("K17IP", "2.20"));
    }
}
