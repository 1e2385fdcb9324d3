using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Core.App.Models;

/// <summary>
/// One device's row in the collapsible progress view: its session and the state derived from it.
/// </summary>
public class DeviceProgressItemModel : ObservableObject
{
    public DeviceProgressItemModel(ProgressBarModel source)
    {
        Source = source;
        Source.PropertyChanged += OnSourceChanged;
    }

    public ProgressBarModel Source { get; }

    public bool IsComplete => Source.IsComplete;
    public bool IsActive => Source.IsRunning;
    public bool HasError => Source.HasError;
    public bool IsPending => !IsComplete && !IsActive && !HasError;
    public double ItemOpacity => IsPending ? 0.5 : 1.0;
    public string ProgressText => $"{Source.CurrentProgress}/{Source.TotalCount}";
    public string? StatusMessage => HasError ? Source.ErrorMessage : IsActive ? Source.CurrentMessage : null;
    public bool ShowStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    /// <summary>
    /// Raised after the derived properties, so a listener reads them already updated.
    /// </summary>
    public event Action? Changed;

    public void Detach() => Source.PropertyChanged -= OnSourceChanged;

    private void OnSourceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(string.Empty);
        Changed?.Invoke();
    }
}
