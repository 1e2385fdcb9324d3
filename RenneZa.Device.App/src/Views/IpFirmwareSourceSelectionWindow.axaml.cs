/*
 * Code-behind for the IP firmware source selection window; loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class IpFirmwareSourceSelectionWindow : Window
{
    public IpFirmwareSourceSelectionWindow()
    {
        InitializeComponent();
    }
}
