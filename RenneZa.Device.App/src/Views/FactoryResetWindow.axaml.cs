/*
 * Code-behind for the factory reset window; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class FactoryResetWindow : Window
{
    public FactoryResetWindow()
    {
        InitializeComponent();
    }
}
