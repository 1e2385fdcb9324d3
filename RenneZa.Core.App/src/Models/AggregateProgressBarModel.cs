using System.Collections.ObjectModel;

namespace RenneZa.Core.App.Models;

/// <summary>
/// Several streams (one a device) run side by side; the counts are over the tasks of all streams.
/// </summary>
public class AggregateProgressBarModel : BaseProgressBarModel
{
    public ObservableCollection<ProgressTaskStream> ProgressStreams { get; } = new();
}
