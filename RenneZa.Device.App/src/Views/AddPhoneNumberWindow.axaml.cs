/*
 * Code-behind for the add phone number window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class AddPhoneNumberWindow : Window
{
    public AddPhoneNumberWindow()
    {
        InitializeComponent();
    }
}
