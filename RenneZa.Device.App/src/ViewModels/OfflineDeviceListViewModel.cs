using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using RenneZa.Core.App.Extensions;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using RenneZa.Core.App.Helpers;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;

namespace RenneZa.Device.App.ViewModels;

public class OfflineDeviceListViewModel : BaseDeviceListViewModel
{
    #region Fields
    
    private readonly IOfflineDeviceService _offlineDeviceService;
    private readonly IProductService _productService;
    private readonly IDeviceParameterService _deviceParameterService;

    #endregion
    
    #region Constructors

    public OfflineDeviceListViewModel(ITagService tagService,
		IDeviceCacheSession deviceCacheSession, 
		IGenericDeviceCommunicationService deviceCommunicationService, 
		IProjectService projectService,
		IOfflineDeviceService offlineDeviceService, 
		IProductService productService,
		ICurrentProjectSession currentProjectSession,
		ILicenseSession licenseSession, 
		IDeviceCredentialService deviceCredentialService, 
		IKeyCredentialService keyCredentialService,
		IDeviceParameterService deviceParameterService,
		IUpdateSession updateSession, 
		IDeviceConnectionCoordinator connectionCoordinator,
		IDebugService debugService) 
		: base(tagService, deviceCacheSession, 
			deviceCommunicationService, 
			projectService, currentProjectSession,
			licenseSession, 
			deviceCredentialService, 
			keyCredentialService, 
			updateSession, 
			connectionCoordinator,
			debugService)
    {
	    _offlineDeviceService = offlineDeviceService;
	    _productService = productService;
	    _deviceParameterService = deviceParameterService;
    }

    #endregion

    #region ICommands

    public ICommand CreateOfflineDeviceCommand => CreateCommand(CreateOfflineDevice, nameof(CreateOfflineDeviceCommand));
    private async Task CreateOfflineDevice()
    {
	    // Show a new window for the offline device
	    await Ioc.Default.GetRequiredService<OfflineDeviceWindow>().ShowWithActiveWindow<OfflineDeviceViewModel>(
		    vm =>
		    {
			    vm.SelectedProject = SelectedProject;
		    });
	    
	    // Refresh the list of offline devices
	    await InitializeOfflineDevices(false);
	    
	    // Send out a message to focus the create button
	    await Task.Delay(100);
	    StrongReferenceMessenger.Default.Send(new FocusCreateDeviceButtonMessage());
    }
    
    public ICommand EditDeviceCommand => CreateCommand(EditDevice, nameof(EditDeviceCommand));
    private async Task EditDevice()
    {
	    // Retrieve the selected device
	    var selectedDevice = SelectedFilteredBaseList.FirstOrDefault();
	    // Only the first selected device is edited when several are selected.
	    if (selectedDevice == null)
		    return;
	    
	    // Show a new window for the offline device
	    await Ioc.Default.GetRequiredService<OfflineDeviceWindow>().ShowWithActiveWindow<OfflineDeviceViewModel>(
		    vm =>
		    {
			    vm.Id = selectedDevice.Id;
			    vm.SelectedProject = SelectedProject;
		    });
	    
	    // Refresh the list of offline devices
	    await InitializeOfflineDevices(false);
    }
    
    public ICommand DeleteDevicesCommand => CreateCommand(DeleteDevices, nameof(DeleteDevicesCommand));
    private async Task DeleteDevices()
    {
	    var devices = SelectedFilteredBaseList.ToList();
	    
	    // Show a confirmation dialog to the user of how many devices will be deleted
	    var result = await MessageBoxManager.GetMessageBoxStandard(new MessageBoxStandardParams
	    {
		    ContentTitle = "Delete Offline Devices",
		    ContentMessage = $"Are you sure you'd like to delete {devices.Count} offline devices?",
		    ButtonDefinitions = ButtonEnum.YesNo,
		    WindowIcon = VikingLogo,
		    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner
	    }).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());
	    // Closing the dialog without choosing counts as No.
	    if (result != ButtonResult.Yes)
		    return;
	    
	    // Delete the devices
	    try
	    {
		    var projectDirectory = _offlineDeviceService.GetProjectSubDirectory(SelectedProject);
		    // Each device is stored as "<Id>.json" in the project subdirectory, and all deletes
		    // run in parallel; if any fails, the error is reported and the list is still refreshed
		    // so it reflects what is actually left on disk.
		    await Task.WhenAll(devices.Select(d => _offlineDeviceService.DeleteFile($"{d.Id}.json", projectDirectory)));
	    }
	    catch (Exception ex)
	    {
		    NotifyError("Offline device delete error", $"Failed to delete offline devices - {ex.Message}");
	    }
	    
	    // Refresh the list of offline devices
	    await InitializeOfflineDevices(false);
    }

    protected override bool FilterItem(DeviceModel item)
    {
	    // The selected filter item is always kept visible, even when it does not match the text
	    // filter.
	    if (SelectedFilterItem == item)
		    return true;
	    
	    // Contains here is case-sensitive; a null DisplayName never matches a non-empty filter.
	    if (!string.IsNullOrEmpty(FilteredText) && item.DisplayName?.Contains(FilteredText) != true)
		    return false;
	    
	    return base.FilterItem(item);
    }

    private async Task InitializeOfflineDevices(bool takeLock)
    {
	    try
	    {
		    // Callers that already run under CommandSemaphore pass false; LoadAsync and a project
		    // change pass true so the list is not rebuilt concurrently with a command.
		    if (takeLock)
			    await CommandSemaphore.WaitAsync();
		    
		    // Clear the list of devices
		    FullBaseList.Clear();
		    
		    // Retrieve all of the offline device
		    var offlineDevices = await _offlineDeviceService.GetAll(SelectedProject);

		    // Keyed by firmware name and product code together; two products sharing both values
		    // would make ToDictionary throw, and Products must already be loaded by LoadAsync.
		    var productDictionary = Products.SelectMany(x => x.Products.GetOrEmpty()).ToDictionary(x => (x.FirmwareName, x.ProductCode));
		    
		    // Add each device to the list
		    offlineDevices.Select(x => new DeviceModel(x)).ForEach(x =>
		    {
			    // Lookup the product name from the firmware name and product code; a product without a code stands for any code
			    if (!string.IsNullOrEmpty(x.FirmwareName) && (productDictionary.TryGetValue((x.FirmwareName, x.ProductCode), out var product) || productDictionary.TryGetValue((x.FirmwareName, null), out product)))
				    x.ProductName = product.Name;
			    
			    FullBaseList.Add(x);
		    });
	    }
	    finally
	    {
		    if (takeLock)
			    CommandSemaphore.Release();
	    }
    }
    
    public ICommand ConfigureDevicesCommand => CreateCommand(ConfigureDevices, nameof(ConfigureDevicesCommand));
    private async Task ConfigureDevices()
    {
	    var selectedDevices = SelectedFilteredBaseList.ToList();
	    
	    // Make sure at least one device is selected
	    if (selectedDevices.Count == 0)
		    return;
	    
	    // Retrieve the supported products
	    List<ProductFamily> productFamilies = await _productService.GetSupportedProductFamilies();
	    
	    // Filter the products to only include products that are in the selected devices
	    List<Product> products = productFamilies.SelectMany(x => x.Products.GetOrEmpty()).Where(x => selectedDevices.Any(d => d.FirmwareName == x.FirmwareName && (x.ProductCode == null || d.ProductCode == x.ProductCode))).ToList();
	    // Stops here when none of the selected devices corresponds to a supported product, since
	    // there would be no parameters to show.
	    if (products.Count == 0)
	    {
		    NotifyError("No supported products found", $"No products found for the selected devices");
		    return;
	    }
	    
	    // Retrieve the saved offline devices that match the selected devices
	    var devices = await _offlineDeviceService.GetAll(SelectedProject);

	    // Duplicates are dropped before ToDictionary so a repeated MAC address cannot throw, and
	    // entries with no MAC address are excluded because they cannot be matched to a selected
	    // device.
	    var savedDevices = devices.DistinctBy(x => x.MacAddress).Where(x => !string.IsNullOrEmpty(x.MacAddress))
		    .Where(x => selectedDevices.Any(d => d.MacAddress == x.MacAddress))
		    .ToDictionary(x => x.MacAddress, x => x);

	    // Retrieve the parameters for all of the supported products
	    var parameters = await _deviceParameterService.GetOfflineParametersFromProducts(products);

	    // Update each parameter's value to the previously set configuration
	    foreach (var groupedFirmwareParameters in parameters.GetOrEmpty())
	    foreach (var parameterViewModel in groupedFirmwareParameters.ParameterViewModels.GetOrEmpty())
	    foreach (var deviceModel in selectedDevices)
		    if (deviceModel.MacAddress != null && savedDevices.TryGetValue(deviceModel.MacAddress, out var device))
		    {
			    // Find the changed value for the parameter, if it exists
			    var changedValue = device.OfflineDeviceChanges.GetOrEmpty().FirstOrDefault(x => x.FullyQualifiedName == parameterViewModel.Parameter.FullyQualifiedName);
			    if (changedValue != null)
			    {
				    parameterViewModel.ImportValue(changedValue.Value);
				    // break leaves only the loop over selected devices, so the first selected
				    // device (in selection order) that has a changed or saved value sets this
				    // parameter, and later devices are not consulted for it.
				    break;
			    }
			    
			    // Not changed, so find the value for the parameter, if it exists
			    var value = device.OfflineDeviceValues.GetOrEmpty().FirstOrDefault(x => x.FullyQualifiedName == parameterViewModel.Parameter.FullyQualifiedName);
			    if (value != null)
			    {
				    parameterViewModel.ImportValue(value.Value);
				    break;
			    }
		    }
	    
	    // Show an offline configuration window
	    await Ioc.Default.GetRequiredService<OfflineConfigurationWindow>().ShowWithActiveWindow<OfflineConfigurationViewModel>(
		    vm =>
		    {
			    // Several products may be configured at once, so a combined name is shown instead
			    // of one product's name.
			    vm.ConfigurationViewModel.ProductName = "Multi Product";
			    vm.ConfigurationViewModel.GroupedFirmwareParameters = parameters.GetOrEmpty().ToObservableCollection();
				vm.HasConfirmationButton = false;
				vm.SetupDevices(selectedDevices, SelectedProject);
		    });
    }

    #endregion
	
    #region Overrides

    public override async Task LoadAsync()
    {
		// Initialize products
		await InitializeProducts();
	    
	    await base.LoadAsync();
	    await InitializeOfflineDevices(true);
    }

    private async Task InitializeProducts()
    {
	    Products = await _productService.GetSupportedProductFamilies();
    }

    #endregion
	
    #region Properties

    public List<ProductFamily> Products { get; set; }

    #endregion

    #region Overrides

    protected override async Task OnSelectedProjectChanged()
    {
	    // Project changes that happen before the first load are ignored; LoadAsync builds the list
	    // itself.
	    if (!Loaded)
		    return;
	    
	    await base.OnSelectedProjectChanged();
	    
	    await InitializeOfflineDevices(true);
    }

    #endregion
}
