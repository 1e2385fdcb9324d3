/*
 * Code-behind for the device load list window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class DeviceLoadListWindow : Window
{
    public DeviceLoadListWindow()
    {
        InitializeComponent();
    }
}
