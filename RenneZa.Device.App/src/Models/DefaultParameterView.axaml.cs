/*
 * Code-behind of a user control that only loads its XAML.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Models;

public partial class DefaultParameterView : UserControl
{
    public DefaultParameterView()
    {
        InitializeComponent();
    }
}
