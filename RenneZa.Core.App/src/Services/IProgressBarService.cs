using RenneZa.Core.App.Models;

namespace RenneZa.Core.App.Services;

/// <summary>
/// Runs the tasks of progress sessions and completes when they have finished.
/// </summary>
public interface IProgressBarService
{
    Task WhenAllAsync(BaseProgressBarModel model, CancellationToken cancellationToken);
}
