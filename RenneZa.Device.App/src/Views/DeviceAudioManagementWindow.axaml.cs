/*
 * Code-behind for the device audio management window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class DeviceAudioManagementWindow : Window
{
    public DeviceAudioManagementWindow()
    {
        InitializeComponent();
    }
}
