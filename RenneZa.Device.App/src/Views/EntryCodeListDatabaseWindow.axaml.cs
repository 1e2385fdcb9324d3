/*
 * Code-behind for the entry code database window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class EntryCodeListDatabaseWindow : Window
{
    public EntryCodeListDatabaseWindow()
    {
        InitializeComponent();
    }
}
