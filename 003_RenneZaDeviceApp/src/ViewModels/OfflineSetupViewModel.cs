using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Infrastructure;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;


namespace RenneZa.Device.App.ViewModels;

public partial class OfflineSetupViewModel : ViewModelBase
{
    public OfflineSetupViewModel(IProductService productService)
    {
        _productService = productService;

        AvailableProducts = [];
    }

    private readonly IProductService _productService;

    public ObservableCollection<Product> AvailableProducts { get; set; }

    #region Commands

    public ICommand DownloadFirmwareCommand => CreateCommand(DownloadFirmware);
    [ObservableProperty]
    private Product? _selectedProduct;
    [ObservableProperty]
    private bool _isFirmwareDownloading;
    private async Task DownloadFirmware()
    {
    }

    public ICommand ResetConfigurationCommand => CreateCommand(ResetConfiguration);
    private async Task ResetConfiguration()
    {
    }

    public ICommand SaveConfigurationCommand => CreateCommand(SaveConfiguration);
    private async Task SaveConfiguration()
    {
    }

    #endregion

    #region Methods

    public override async Task LoadAsync()
    {
        var materials = await _productService.GetSupportedProductFamilies();

        materials.SelectMany(x => x.Products.GetOrEmpty()).Where(x => x.IsVisible).ForEach(x =>
        {
            this.AvailableProducts.Add(x);
        });
    }

    #endregion

}
