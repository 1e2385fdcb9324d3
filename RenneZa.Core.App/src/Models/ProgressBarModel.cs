using System.Collections.ObjectModel;

namespace RenneZa.Core.App.Models;

/// <summary>
/// A session of tasks run one after another; CurrentProgress counts the tasks done.
/// </summary>
public class ProgressBarModel : BaseProgressBarModel
{
    public ProgressBarModel()
    {
        ProgressTasks.CollectionChanged += (_, _) => TotalCount = ProgressTasks.Count;
    }

    public ObservableCollection<ProgressTask> ProgressTasks { get; } = new();

    /// <summary>
    /// Called with the error message when a task has failed all its attempts.
    /// </summary>
    public Action<string>? OnError { get; set; }
}
