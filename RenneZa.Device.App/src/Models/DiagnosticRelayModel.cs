/*
 * Holds the relay diagnostics shown in the view as five observable properties whose setters the
 * toolkit generates.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Device.App.Models;

public partial class DiagnosticRelayModel : ObservableObject 
{
    [ObservableProperty] private string? _relayMode;
    [ObservableProperty] private string? _relayStatusToolTip;
    [ObservableProperty] private bool _isRelayHighlighted;
    [ObservableProperty] private string? _lastReadRelayStatus;
    [ObservableProperty] private string? _relayModeToolTip;
    /// <summary>
    /// Raises change notifications for all five properties at once, so bindings re-read them even
    /// when no generated setter reported a change.
    /// </summary>
    public void FirePropertyChanged()
    {
        OnPropertyChanged(nameof(RelayMode));
        OnPropertyChanged(nameof(RelayStatusToolTip));
        OnPropertyChanged(nameof(IsRelayHighlighted));
        OnPropertyChanged(nameof(LastReadRelayStatus));
        OnPropertyChanged(nameof(RelayModeToolTip));  
    }
}
