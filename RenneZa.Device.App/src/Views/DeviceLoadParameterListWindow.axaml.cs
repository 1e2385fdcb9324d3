/*
 * Code-behind for the device load parameter list window; loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class DeviceLoadParameterListWindow : Window
{
    public DeviceLoadParameterListWindow()
    {
        InitializeComponent();
    }
}
