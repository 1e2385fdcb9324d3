/*
 * Code-behind for the offline device window; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class OfflineDeviceWindow : Window
{
    public OfflineDeviceWindow()
    {
        InitializeComponent();
    }
}
