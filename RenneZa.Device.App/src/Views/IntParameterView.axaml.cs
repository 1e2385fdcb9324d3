/*
 * Code-behind for the integer parameter view; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class IntParameterView : UserControl
{
    public IntParameterView()
    {
        InitializeComponent();
    }
}
