/*
 * Code-behind for the manual device entry add window; loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class ManualDeviceEntryAddDeviceWindow : Window
{
    public ManualDeviceEntryAddDeviceWindow()
    {
        InitializeComponent();
    }
}
