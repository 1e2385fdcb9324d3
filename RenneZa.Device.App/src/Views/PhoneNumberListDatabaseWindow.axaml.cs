/*
 * Code-behind for the phone number database window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class PhoneNumberListDatabaseWindow : Window
{
    public PhoneNumberListDatabaseWindow()
    {
        InitializeComponent();
    }
}
