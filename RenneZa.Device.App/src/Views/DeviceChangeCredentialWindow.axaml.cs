/*
 * Code-behind for the device credential change window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class DeviceChangeCredentialWindow : Window
{
    public DeviceChangeCredentialWindow()
    {
        InitializeComponent();
    }
}
