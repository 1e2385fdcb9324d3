/*
 * Code-behind for the device parameter list window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class DeviceParameterListWindow : Window
{
    public DeviceParameterListWindow()
    {
        InitializeComponent();
    }
}
