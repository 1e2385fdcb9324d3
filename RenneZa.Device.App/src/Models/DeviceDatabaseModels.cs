using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Device.MK64;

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
/// A device's entry codes as loaded from it, with the relays set to "Door Strike" on it.
/// </summary>
public partial class DeviceEntryCodeModel : ObservableObject
{
    public DeviceModel DeviceModel { get; set; } = null!;
    public ObservableCollection<EntryCodeModel> EntryCodes { get; } = [];

    [ObservableProperty] private bool _isRelay1Enabled;
    [ObservableProperty] private bool _isRelay2Enabled;
    [ObservableProperty] private bool _hasUnsavedChanges;
    [ObservableProperty] private bool _isChecked;

    /// <summary>
    /// Puts each code that is set into the next empty entry code, in order; returns how many
    /// found none left.
    /// </summary>
    public int Import(IEnumerable<EntryCode> codes)
    {
        var codesToImport = codes.Where(x => !x.IsEmpty()).ToList();
        var emptyEntryCodes = EntryCodes.Where(x => x.IsEmpty).ToList();
        foreach (var (entryCode, code) in emptyEntryCodes.Zip(codesToImport))
        {
            entryCode.CopyFrom(code);
        }

        return Math.Max(0, codesToImport.Count - emptyEntryCodes.Count);
    }
}

public class ProductManualModel;
