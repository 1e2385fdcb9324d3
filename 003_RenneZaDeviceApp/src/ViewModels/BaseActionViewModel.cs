using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using RenneZa.Device.App.Models;
using RenneZa.WPF.ViewModels;
using RenneZa.WPF.Windows;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// This base class gives an action page one execute command plus a shared set of result fields that
/// the view binds to.
/// </summary>
public abstract class BaseActionViewModel : VikingViewModel<MainWindow, DeviceModel, MainWindowViewModel>
{
    #region ExecuteCommand

    /// <summary>
    /// The command is created lazily on first read, so every binding shares one instance.
    /// AsyncRelayCommand stays disabled while a run is in progress.
    /// </summary>
    public ICommand ExecuteCommand => _ExecuteCommand ??= new AsyncRelayCommand<object?>(Execute);
    AsyncRelayCommand<object?>? _ExecuteCommand;

    Task Execute(object? parameter) => OnExecute(parameter);

    /// <summary>
    /// The default does nothing and completes at once. Subclasses override it to do the real work.
    /// </summary>
    protected virtual async Task OnExecute(object? parameter) {}
    protected virtual void OnCancel() { }
    #endregion

    #region IsExecuting

    /// <summary>
    /// Nothing in this class sets IsExecuting; the code that runs the action has to set it and
    /// clear it again.
    /// </summary>
    public bool IsExecuting
    {
        get => _IsExecuting;
        set => SetProperty(ref _IsExecuting, value, nameof(IsExecuting));
    }
    bool _IsExecuting;

    #endregion
    #region Description

    public string? Description
    {
        get => _Description;
        set => SetProperty(ref _Description, value, nameof(Description));
    }
    string? _Description;

    #endregion

    #region Name

    public string? Name
    {
        get => _Name;
        set => SetProperty(ref _Name, value, nameof(Name));
    }
    string? _Name;

    #endregion

    #region HasResult

    public bool HasResult
    {
        get => _HasResult;
        set => SetProperty(ref _HasResult, value, nameof(HasResult));
    }
    bool _HasResult;

    #endregion

    #region ResultIsError

    public bool ResultIsError
    {
        get => _ResultIsError;
        set => SetProperty(ref _ResultIsError, value, nameof(ResultIsError));
    }
    bool _ResultIsError;

    #endregion

    #region ResultText

    public string? ResultText
    {
        get => _ResultText;
        set => SetProperty(ref _ResultText, value, nameof(ResultText));
    }
    string? _ResultText;

    #endregion

    #region ResultToolTip

    public string? ResultToolTip
    {
        get => _ResultToolTip;
        set => SetProperty(ref _ResultToolTip, value, nameof(ResultToolTip));
    }
    string? _ResultToolTip;

    #endregion
}
