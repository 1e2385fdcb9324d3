using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The editor of one device setting: its value as read (ValueTasks) and as edited, whether it is
/// to be written (IsChecked), and its export to text for files and comparisons.
/// </summary>
public abstract partial class BaseParameterViewModel : ViewModelBase
{
    protected BaseParameterViewModel(IAppParameter parameter)
    {
        Parameter = parameter;
    }

    public IAppParameter Parameter { get; }

    private object? _value;

    public object? Value
    {
        get => _value;
        set
        {
            if (SetProperty(ref _value, value))
                OnValueChanged();
        }
    }

    protected virtual void OnValueChanged()
    {
    }

    public virtual List<object> Values => [Value!];

    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private bool _isDisabled;
    [ObservableProperty] private bool _isReadOnly;

    partial void OnIsCheckedChanged(bool value) => OnCheckChanged(value);

    protected virtual void OnCheckChanged(bool value)
    {
    }

    /// <summary>
    /// The export of the value as read, so an edit can be told from it.
    /// </summary>
    public string? InitialExport { get; set; }

    public virtual string? GetInitialExport() => InitialExport;

    /// <summary>
    /// The reads of the value from the device, one for each location of the parameter.
    /// </summary>
    public List<Task<object?>>? ValueTasks { get; set; }

    /// <summary>
    /// Called once the value is in: what it is now counts as the initial value.
    /// </summary>
    public virtual Task InitializeAsync(List<BaseParameterViewModel>? viewModels = null)
    {
        InitialExport = ExportValue();
        Loaded = true;
        return Task.CompletedTask;
    }

    public abstract string? ExportValue();

    public virtual void ImportValue(string? value, bool validate = true)
    {
    }

    public virtual void AddDefaultError(string errorResultMessage) => AddError(nameof(Value), errorResultMessage);

    public virtual void ValidateErrors(bool skipMessageBroker = false)
    {
    }

    /// <summary>
    /// A value that differs from the one read is marked to be written.
    /// </summary>
    public void SyncIsCheckedWithValue() => IsChecked = ExportValue() != GetInitialExport();

    /// <summary>
    /// Tells the parameters that listen for this option (their ListenOnChanged) that it was chosen
    /// or left.
    /// </summary>
    protected void PublishChangeValue(EnumerableOption option, bool isSelected)
    {
        if (option.NotifyOnChanged is not null)
            StrongReferenceMessenger.Default.Send(new ParameterOptionChangedMessage((option.NotifyOnChanged, isSelected)));
    }

    [ObservableProperty] private int _tabIndex;

    partial void OnTabIndexChanged(int value) => OnTabChanged();

    public virtual void OnTabChanged()
    {
    }

    #region StartWidth

    /// <summary>
    /// StartWidth defaults to 0 until a subclass or the view sets it.
    /// </summary>
    public int StartWidth
    {
        get => _StartWidth;
        set => SetProperty(ref _StartWidth, value, nameof(StartWidth));
    }
    int _StartWidth;

    #endregion
}

/// <summary>
/// The editors of a setting with one value to choose (an option, a number, flags).
/// </summary>
public abstract class SingleParameterViewModel(IAppParameter parameter) : BaseParameterViewModel(parameter);
