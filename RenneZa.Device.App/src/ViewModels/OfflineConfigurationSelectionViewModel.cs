/*
 * Lets the user pick a visible product for offline configuration and, if wanted, store its newest
 * unit firmware before going offline. LoadAsync fills AvailableProducts from the supported product
 * families, and SelectedProduct is the shared state that the three commands act on.
 * DownloadFirmware reads the online index, keeps the newest PIC entry whose name equals the
 * product's firmware name, and writes that file under the app's firmware directory. IsCompleted
 * tells the caller whether a product was saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using RenneZa.Core.App.Services;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Singleton;
using RenneZa.Device.MK64;


namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The product to configure offline. SaveConfiguration keeps the choice (IsCompleted) and closes,
/// ResetConfiguration clears it, DownloadFirmware keeps the product's newest unit firmware from the
/// firmware server in the local firmware folder, where upgrades find it without the server.
/// </summary>
public partial class OfflineConfigurationSelectionViewModel : ViewModelBase
{
    public OfflineConfigurationSelectionViewModel(IProductService productService, IDeviceFirmwareService deviceFirmwareService, IDefaultDirectory defaultDirectory)
    {
        _productService = productService;
        _deviceFirmwareService = deviceFirmwareService;
        _defaultDirectory = defaultDirectory;

        // Starts empty; LoadAsync appends the products, so nothing is listed until it has run.
        AvailableProducts = [];
    }

    private readonly IProductService _productService;
    private readonly IDeviceFirmwareService _deviceFirmwareService;
    private readonly IDefaultDirectory _defaultDirectory;

    public ObservableCollection<Product> AvailableProducts { get; set; }

    #region Commands

    public ICommand DownloadFirmwareCommand => CreateCommand(DownloadFirmware);
    [ObservableProperty]
    private Product? _selectedProduct;
    [ObservableProperty]
    private bool _isFirmwareDownloading;
    [ObservableProperty]
    private bool _isCompleted;
    /// <summary>
    /// Does nothing without a selection. Versions are compared with any "V" removed, so "V1.10"
    /// beats "V1.9" because Version 1.10 is greater than 1.9. A version that does not parse gives a
    /// null key, and MaxBy passes over null keys while any entry parses.
    /// </summary>
    private async Task DownloadFirmware()
    {
        if (SelectedProduct is null)
            return;

        try
        {
            IsFirmwareDownloading = true;
            var firmware = (await _deviceFirmwareService.GetOnlineFirmwareIndex())?.FirmwareInformations.GetOrEmpty()
                .Where(x => x.Type == FirmwareType.PIC && x.Name == SelectedProduct.FirmwareName)
                .MaxBy(x => System.Version.TryParse(x.Version?.Replace("V", ""), out var version) ? version : null);
            // Also reached when the index could not be fetched, since the null-conditional chain
            // then yields null.
            if (firmware is null)
            {
                NotifyWarning("No firmware", $"The firmware server has no firmware for {SelectedProduct.Name}.");
                return;
            }

            // Named as the upgrade caches what it downloads, so the local index lists it.
            var path = Path.Combine(_defaultDirectory.AppDirectory, _deviceFirmwareService.DirectoryPath, $"PIC-{firmware.Name}-{firmware.Version}");
            // Overwrites any file with the same name. A failed download or write propagates, and
            // the finally block still clears IsFirmwareDownloading.
            await File.WriteAllBytesAsync(path, await FirmwareQuery.GetFileAsync(firmware.FileName));
            NotifySuccess("Firmware downloaded", $"{firmware.Name} {firmware.Version} is kept for upgrades.");
        }
        finally
        {
            IsFirmwareDownloading = false;
        }
    }

    public ICommand ResetConfigurationCommand => CreateCommand(ResetConfiguration);
    /// <summary>
    /// Clears the choice, so IsCompleted reports no selection. The awaited completed task only
    /// keeps the async Task shape that CreateCommand takes.
    /// </summary>
    private async Task ResetConfiguration()
    {
        SelectedProduct = null;
        IsCompleted = false;
        await Task.CompletedTask;
    }

    public ICommand SaveConfigurationCommand => CreateCommand(SaveConfiguration);
    private async Task SaveConfiguration()
    {
        // With no product chosen, IsCompleted stays false and the window is left open.
        IsCompleted = SelectedProduct is not null;
        if (IsCompleted)
            Close?.Invoke();
        await Task.CompletedTask;
    }

    #endregion

    #region Methods

    public override async Task LoadAsync()
    {
        var productFamilies = await _productService.GetSupportedProductFamilies();

        // Flattens every family's products, keeps the visible ones and appends them in family
        // order; the list is not cleared first.
        productFamilies.SelectMany(x => x.Products.GetOrEmpty()).Where(x => x.IsVisible).ForEach(x =>
        {
            this.AvailableProducts.Add(x);
        });
    }

    #endregion

}
