/*
 * Holds a device model together with an observable collection of parameter value changes, which
 * starts empty, so a view can bind to both.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.ViewModels;

public partial class DeviceParametersChangedModel : ObservableObject
{
    [ObservableProperty]
    public partial DeviceModel DeviceModel { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<DeviceParameterValueChangedDto> Changes { get; set; } = [];
}
