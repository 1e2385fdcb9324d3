/*
 * Code-behind for the credential management login window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class CredentialManagementLoginWindow : Window
{
    public CredentialManagementLoginWindow()
    {
        InitializeComponent();
    }
}
