/*
 * Code-behind for the option parameter view; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class OptionParameterView : UserControl
{
    public OptionParameterView()
    {
        InitializeComponent();
    }
}
