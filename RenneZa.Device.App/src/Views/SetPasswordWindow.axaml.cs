/*
 * Code-behind for the set password window; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class SetPasswordWindow : Window
{
    public SetPasswordWindow()
    {
        InitializeComponent();
    }
}
