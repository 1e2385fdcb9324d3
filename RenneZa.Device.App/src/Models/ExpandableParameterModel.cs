using System.Collections.ObjectModel;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Models;

/// <summary>
/// One setting of the settings window: its editor for all devices and, shown when expanded, its
/// value on each device. It is included (to be written) while any device's value is checked;
/// excluding it puts every value back to the one read.
/// </summary>
public partial class ExpandableParameterModel : ObservableObject
{
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    public string Name { get; set; } = string.Empty;

    public BaseParameterViewModel Editor { get; set; } = null!;

    public ObservableCollection<PerDeviceValueModel> PerDeviceValues { get; } = [];

    /// <summary>
    /// The devices do not all have the same value.
    /// </summary>
    public bool IsMixed => PerDeviceValues.Select(x => x.ParameterViewModel.ExportValue()).Distinct().Count() > 1;

    public bool IsIncluded
    {
        get => PerDeviceValues.Any(x => x.ParameterViewModel.IsChecked);
        set
        {
            if (!value)
            {
                // The editor first, as it passes its value on to every device.
                Editor.ImportValue(Editor.GetInitialExport());
                foreach (var perDeviceValue in PerDeviceValues)
                    perDeviceValue.ParameterViewModel.ImportValue(perDeviceValue.ParameterViewModel.GetInitialExport());
            }

            OnPropertyChanged();
        }
    }

    public void Refresh()
    {
        OnPropertyChanged(nameof(IsMixed));
        OnPropertyChanged(nameof(IsIncluded));
    }
}

/// <summary>
/// A setting's value on one device (the row names the device).
/// </summary>
public class PerDeviceValueModel
{
    public DeviceModel Device { get; set; } = null!;
    public string? Name { get; set; }
    public BaseParameterViewModel ParameterViewModel { get; set; } = null!;
}
