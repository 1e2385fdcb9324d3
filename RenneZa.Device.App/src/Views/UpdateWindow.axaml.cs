/*
 * Code-behind for the update window; its constructor only loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
    }
}
