/*
 * Observable CTS signalling toggle whose label and tooltip are derived from its name and checked
 * state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Device.App.Models;

public partial class CTSMode : ObservableObject
{
    /// <summary>
    /// Also notifies DisplayName and ToolTip, since both are computed from IsChecked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    [NotifyPropertyChangedFor(nameof(ToolTip))]
    private bool _isChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _name;

    public string DisplayName { get { return Name + ":" + (IsChecked == true ? "On" : "Off"); } }
    public string ToolTip { get { if (IsChecked == true) { return "Disable CTS signalling"; } return "Enable CTS signalling for high speed communication"; } }
}
