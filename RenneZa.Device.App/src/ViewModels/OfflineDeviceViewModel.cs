using System.Collections.ObjectModel;
using System.Windows.Input;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Creates an offline device (Id null) or edits the one with Id: its name, MAC address (how a
/// connected unit finds it), description and product, saved as "&lt;Id&gt;.json" in the project's
/// folder of offline devices. An edit keeps what else the record holds.
/// </summary>
public partial class OfflineDeviceViewModel(IOfflineDeviceService offlineDeviceService, IProductService productService,
    IOfflineMigrationService offlineMigrationService) : ViewModelBase
{
    public Guid? Id { get; set; }
    public ProjectModel? SelectedProject { get; set; }

    public string Title => Id is null ? "New Offline Device" : "Edit Offline Device";

    public ObservableCollection<Product> Products { get; } = [];

    [ObservableProperty] private string? _name;
    [ObservableProperty] private string? _macAddress;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private Product? _selectedProduct;

    public override async Task LoadAsync()
    {
        (await productService.GetSupportedProductFamilies()).SelectMany(x => x.Products.GetOrEmpty()).Where(x => x.IsVisible).ForEach(Products.Add);
        OnPropertyChanged(nameof(Title));
        if (Id is null || SelectedProject is null)
            return;

        var record = await offlineDeviceService.ReadFromFile<OfflineDeviceDto>($"{Id}.json", offlineDeviceService.GetProjectSubDirectory(SelectedProject));
        Name = record?.Name;
        MacAddress = record?.MacAddress;
        Description = record?.Description;
        SelectedProduct = Products.FirstOrDefault(x => x.FirmwareName == record?.FirmwareName && (x.ProductCode is null || x.ProductCode == record?.ProductCode));
    }

    public ICommand SaveCommand => CreateCommand(Save);

    private async Task Save()
    {
        // Written as the units give theirs (AA:BB:CC:DD:EE:FF), so a connected unit matches it.
        var digits = string.Concat((MacAddress ?? "").Where(char.IsAsciiHexDigit)).ToUpperInvariant();
        ClearErrors(nameof(MacAddress));
        ClearErrors(nameof(SelectedProduct));
        if (digits.Length != 12 || (MacAddress ?? "").Any(x => !char.IsAsciiHexDigit(x) && x is not (':' or '-' or '.' or ' ')))
            AddError(nameof(MacAddress), "A MAC address has 12 hexadecimal digits, e.g. 18:E8:0F:5A:00:01");
        if (SelectedProduct is null)
            AddError(nameof(SelectedProduct), "Choose the product");
        if (HasErrors || SelectedProject is null)
            return;

        var directory = offlineDeviceService.GetProjectSubDirectory(SelectedProject);
        try
        {
            // The connected page rewrites records too; the record is read again under the same lock.
            await offlineMigrationService.OfflineMigrationSemaphore.WaitAsync();
            var record = Id is null ? null : await offlineDeviceService.ReadFromFile<OfflineDeviceDto>($"{Id}.json", directory);
            record ??= new OfflineDeviceDto { Id = Id ?? Guid.NewGuid() };
            record.Name = Name;
            record.MacAddress = string.Join(":", digits.ChunkSplitString(2));
            record.Description = Description;
            record.FirmwareName = SelectedProduct!.FirmwareName;
            record.ProductCode = SelectedProduct.ProductCode;
            await offlineDeviceService.WriteToFile(record, $"{record.Id}.json", directory);
        }
        finally
        {
            offlineMigrationService.OfflineMigrationSemaphore.Release();
        }

        Close?.Invoke();
    }
}
