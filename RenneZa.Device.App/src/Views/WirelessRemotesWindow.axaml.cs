/*
 * Code-behind for the wireless remotes window; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class WirelessRemotesWindow : Window
{
    public WirelessRemotesWindow()
    {
        InitializeComponent();
    }
}
