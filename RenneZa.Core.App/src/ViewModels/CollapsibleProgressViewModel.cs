/*
 * Backs a collapsible progress view. Initialize swaps in a new summary over the given sessions,
 * the toggle flips the expanded state and its button text, and the retry commands rerun sessions
 * through the progress service.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.Models;

namespace RenneZa.Core.App.ViewModels;

/// <summary>
/// A summary bar over several device sessions, with a list of them that expands, and retries for
/// the ones that failed.
/// </summary>
public partial class CollapsibleProgressViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailsToggleText))]
    private bool _isExpanded;

    /// <summary>
    /// The summary starts empty so that bindings and Cleanup have one before Initialize runs.
    /// </summary>
    [ObservableProperty] private ProgressSummaryModel _summary = new([], null, null, null);

    public string? Title { get; private set; }
    public string DetailsToggleText => IsExpanded ? "Hide details" : "Show details";
    public double DetailListHeight => 300;

    public void Initialize(List<ProgressBarModel> models, string? title, Func<int, int, string>? formatProgressText, string? completionTitle)
    {
        // The old summary is cleaned up before it is replaced. On the first call, this cleans the
        // empty default summary.
        Summary.Cleanup();
        Title = title;
        Summary = new ProgressSummaryModel(models, title, formatProgressText, completionTitle);
    }

    public void Cleanup() => Summary.Cleanup();

    public ICommand ToggleExpandedCommand => CreateCommand(() => IsExpanded = !IsExpanded, acquireLock: false);

    public ICommand RequestCloseCommand => CreateCommand(() => Close?.Invoke(), acquireLock: false);

    /// <summary>
    /// Only sessions in error are rerun, and each resumes at its failed task.
    /// </summary>
    public ICommand RetryAllFailedCommand => CreateCommand(() =>
        Task.WhenAll(Summary.SourceModels.Where(x => x.HasError).Select(x => ProgressBarService.WhenAllAsync(x.Source, CancellationToken.None))), acquireLock: false);

    public ICommand RetryDeviceCommand => CreateCommand<DeviceProgressItemModel>(item =>
        ProgressBarService.WhenAllAsync(item.Source, CancellationToken.None), acquireLock: false);
}
