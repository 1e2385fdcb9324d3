/*
 * Code-behind for the multi-device IP address edit window; loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class MultiDeviceEditIPAddressWindow : Window
{
    public MultiDeviceEditIPAddressWindow()
    {
        InitializeComponent();
    }
}
