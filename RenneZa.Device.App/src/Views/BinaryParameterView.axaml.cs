/*
 * Code-behind for the binary parameter view; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class BinaryParameterView : UserControl
{
    public BinaryParameterView()
    {
        InitializeComponent();
    }
}
