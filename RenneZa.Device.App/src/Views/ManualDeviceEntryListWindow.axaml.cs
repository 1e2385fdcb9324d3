/*
 * Code-behind for the manual device entry list window; loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class ManualDeviceEntryListWindow : Window
{
    public ManualDeviceEntryListWindow()
    {
        InitializeComponent();
    }
}
