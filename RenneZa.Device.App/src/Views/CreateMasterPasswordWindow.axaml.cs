/*
 * Code-behind for the create master password window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class CreateMasterPasswordWindow : Window
{
    public CreateMasterPasswordWindow()
    {
        InitializeComponent();
    }
}
