/*
 * Code-behind for the add entry code window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class AddEntryCodeWindow : Window
{
    public AddEntryCodeWindow()
    {
        InitializeComponent();
    }
}
