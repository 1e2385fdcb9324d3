/*
 * Code-behind for the pairing window; its constructor only loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class PairingWindow : Window
{
    public PairingWindow()
    {
        InitializeComponent();
    }
}
