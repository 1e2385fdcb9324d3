/*
 * Code-behind for the discovered device list window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class DiscoveredDeviceListWindow : Window
{
    public DiscoveredDeviceListWindow()
    {
        InitializeComponent();
    }
}
