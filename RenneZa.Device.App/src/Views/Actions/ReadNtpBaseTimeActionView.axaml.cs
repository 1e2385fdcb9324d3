/*
 * Code-behind for the NTP base time action view; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views.Actions;

public partial class ReadNtpBaseTimeActionView : UserControl
{
    public ReadNtpBaseTimeActionView()
    {
        InitializeComponent();
    }
}
