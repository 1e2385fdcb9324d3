/*
 * Drives progress models through their tasks. WhenAllAsync starts a run or joins the one under
 * way. A single session runs its tasks one after another, while an aggregate runs all its streams
 * at once, each stream in order. Progress counters are never reset at start, so a rerun picks up
 * where the failed run stopped.
 */
using RenneZa.Core.App.Models;

namespace RenneZa.Core.App.Services;

/// <summary>
/// Runs a session's tasks in order, each with its attempts; the first task that fails them all
/// stops its session (or stream) and is reported through OnError. A later run starts again at the
/// failed task.
/// </summary>
public class ProgressBarService : BaseService, IProgressBarService
{
    public async Task WhenAllAsync(BaseProgressBarModel model, CancellationToken cancellationToken)
    {
        // A run still going is joined rather than started twice. A completed model is not run
        // again, and one that finished with a failure gets a new run.
        if (model.Run is not { IsCompleted: false } && !model.IsComplete)
        {
            model.Run = model switch
            {
                ProgressBarModel session => RunAsync(session, cancellationToken),
                AggregateProgressBarModel aggregate => RunAsync(aggregate, cancellationToken),
                _ => Task.CompletedTask
            };
        }
        await (model.Run ?? Task.CompletedTask);
    }

    private async Task RunAsync(ProgressBarModel model, CancellationToken cancellationToken)
    {
        Start(model);
        var tasks = model.ProgressTasks.ToList();
        // The run resumes at CurrentProgress. With five tasks where the third fails, progress
        // stays at 2, and the next run begins at index 2.
        var error = await RunTasksAsync(tasks, model.CurrentProgress,
            index => model.CurrentMessage = model.MessageUpdateFormat?.Invoke((index, tasks.Count)) ?? tasks[index].Name,
            index => model.CurrentProgress = index + 1,
            cancellationToken);
        Finish(model, error);
        if (error != null)
        {
            model.OnError?.Invoke(error);
        }
    }

    private async Task RunAsync(AggregateProgressBarModel model, CancellationToken cancellationToken)
    {
        Start(model);
        // Every task is counted, done or not, because CurrentProgress also keeps its count from
        // earlier runs.
        model.TotalCount = model.ProgressStreams.Sum(x => x.Tasks.Count);
        var errors = await Task.WhenAll(model.ProgressStreams.Select(async stream =>
        {
            var error = await RunTasksAsync(stream.Tasks, stream.CompletedCount,
                index => model.CurrentMessage = model.MessageUpdateFormat?.Invoke((model.CurrentProgress, model.TotalCount)) ?? stream.Tasks[index].Name,
                index =>
                {
                    stream.CompletedCount = index + 1;
                    // This counter is shared by all streams, so the bar counts finished tasks
                    // across every stream.
                    model.CurrentProgress++;
                },
                cancellationToken);
            if (error != null)
            {
                stream.OnError?.Invoke(error);
            }
            return error;
        }));
        // A final message is set here, since the last one was written before the last task ran.
        if (model.MessageUpdateFormat != null && model.TotalCount > 0)
        {
            model.CurrentMessage = model.MessageUpdateFormat((model.CurrentProgress, model.TotalCount));
        }
        // Task.WhenAll keeps the order of the streams, so the reported error is that of the first
        // failing stream in the list.
        Finish(model, errors.FirstOrDefault(x => x != null));
    }

    private static void Start(BaseProgressBarModel model)
    {
        model.HasError = false;
        model.ErrorMessage = null;
        model.IsRunning = true;
    }

    private static void Finish(BaseProgressBarModel model, string? error)
    {
        model.IsRunning = false;
        model.HasError = error != null;
        model.ErrorMessage = error;
        model.IsComplete = error == null;
    }

    /// <summary>
    /// Runs tasks from index start on; returns the error of the first task that fails all its
    /// attempts, or null when every task succeeded.
    /// </summary>
    private async Task<string?> RunTasksAsync(IReadOnlyList<ProgressTask> tasks, int start, Action<int> starting,
        Action<int> finished, CancellationToken cancellationToken)
    {
        for (var index = start; index < tasks.Count; index++)
        {
            starting(index);
            // With Retries set to 3, attempts 1 and 2 are logged and retried, and the third
            // failure ends the run. With Retries at 0 or 1, the first failure ends it.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // Cancellation throws here. Because cancellation is requested, the exception
                    // skips the retry filter and comes back as an ordinary error message.
                    cancellationToken.ThrowIfCancellationRequested();
                    await tasks[index].Action();
                    break;
                }
                catch (Exception ex) when (attempt < tasks[index].Retries && !cancellationToken.IsCancellationRequested)
                {
                    Logger.Warn($"{tasks[index].Name} failed on attempt {attempt}: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, tasks[index].Name);
                    return ex.Message;
                }
            }
            finished(index);
        }
        return null;
    }
}
