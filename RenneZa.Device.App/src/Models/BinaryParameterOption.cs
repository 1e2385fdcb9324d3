/*
 * Binds one binary option of a firmware parameter, with its tab index and enabled flag as
 * observable state; the parameter itself is fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;
public partial class BinaryParameterOption : ObservableObject
{
    [ObservableProperty]
    private int _tabIndex;
    [ObservableProperty]
    private BinaryOption _binaryOption;
    [ObservableProperty]
    private bool _isEnabled;


    public FirmwareParameter Parameter { get; }

    public BinaryParameterOption(FirmwareParameter parameter, BinaryOption binaryOption)
    {
        // Sets the backing field directly, so construction raises no change notification.
        Parameter = parameter; _binaryOption = binaryOption;
    }
}
