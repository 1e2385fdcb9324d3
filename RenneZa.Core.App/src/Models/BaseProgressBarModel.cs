using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Core.App.Models;

/// <summary>
/// A progress session: what the progress views show while IProgressBarService runs its tasks.
/// </summary>
public abstract partial class BaseProgressBarModel : ObservableObject
{
    [ObservableProperty] private string? _name;
    [ObservableProperty] private string? _hoverText;
    [ObservableProperty] private string? _currentMessage;
    [ObservableProperty] private int _currentProgress;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isComplete;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Builds the message shown before a task runs from (tasks done or running index, total).
    /// </summary>
    public Func<(int CurrentIndex, int Total), string>? MessageUpdateFormat { get; set; }

    /// <summary>
    /// The run under way or last finished, so a second caller waits on it instead of starting
    /// another.
    /// </summary>
    internal Task? Run { get; set; }
}
