/*
 * Sums several session models for one summary bar. Each model is wrapped in a
 * DeviceProgressItemModel whose Changed event raises PropertyChanged with an empty name. An empty
 * name tells bindings that all properties changed, so every computed total below is read again.
 * Cleanup detaches the items before the summary is dropped.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Core.App.Models;

/// <summary>
/// The totals over all device sessions of a collapsible progress view.
/// </summary>
public class ProgressSummaryModel : ObservableObject
{
    private readonly Func<int, int, string>? _formatProgressText;
    private readonly string? _title;
    private readonly string? _completionTitle;

    public ProgressSummaryModel(IEnumerable<ProgressBarModel> models, string? title, Func<int, int, string>? formatProgressText, string? completionTitle)
    {
        _title = title;
        _formatProgressText = formatProgressText;
        _completionTitle = completionTitle;
        SourceModels = new ObservableCollection<DeviceProgressItemModel>(models.Select(x => new DeviceProgressItemModel(x)));
        foreach (var item in SourceModels)
        {
            item.Changed += () => OnPropertyChanged(string.Empty);
        }
    }

    public ObservableCollection<DeviceProgressItemModel> SourceModels { get; }

    public bool HasErrors => SourceModels.Any(x => x.HasError);
    public bool IsComplete => SourceModels.All(x => x.IsComplete);

    private int CompletedTasks => SourceModels.Sum(x => x.Source.CurrentProgress);
    private int TotalTasks => SourceModels.Sum(x => x.Source.TotalCount);

    /// <summary>
    /// An empty list counts as complete and shows 100. Otherwise, items at 3 of 4 and 1 of 6 give 4
    /// * 100.0 / 10 = 40.
    /// </summary>
    public double ProgressPercent => TotalTasks == 0 ? (IsComplete ? 100 : 0) : CompletedTasks * 100.0 / TotalTasks;

    /// <summary>
    /// The completion title wins once everything is complete. A null formatter result falls back to
    /// the title, then to a text such as 4/10.
    /// </summary>
    public string ProgressText => IsComplete && _completionTitle != null
        ? _completionTitle
        : _formatProgressText?.Invoke(CompletedTasks, TotalTasks) ?? _title ?? $"{CompletedTasks}/{TotalTasks}";

    public void Cleanup()
    {
        foreach (var item in SourceModels)
        {
            item.Detach();
        }
    }
}
