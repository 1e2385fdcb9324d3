using System.Collections.ObjectModel;

namespace RenneZa.Device.App.Models;

/// <summary>
/// A device's phone entries as loaded from it.
/// </summary>
public class DevicePhoneEntryModel
{
    public DeviceModel DeviceModel { get; set; } = null!;
    public ObservableCollection<PhoneEntryModel> PhoneEntries { get; } = [];
}

/// <summary>
/// A device's entry codes as loaded from it.
/// </summary>
public class DeviceEntryCodeModel
{
    public DeviceModel DeviceModel { get; set; } = null!;
    public ObservableCollection<EntryCodeModel> EntryCodes { get; } = [];
}

public class ProductManualModel;
