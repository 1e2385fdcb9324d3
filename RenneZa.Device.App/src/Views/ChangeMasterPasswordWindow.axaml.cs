/*
 * Code-behind for the change master password window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class ChangeMasterPasswordWindow : Window
{
    public ChangeMasterPasswordWindow()
    {
        InitializeComponent();
    }
}
