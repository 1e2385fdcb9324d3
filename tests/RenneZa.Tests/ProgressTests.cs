/*
 * Exercises the progress sessions run by IProgressBarService: a session built from ProgressTask
 * delegates through a BaseService subclass, and the CollapsibleProgressViewModel that summarises
 * several sessions in a headless window. Each test flips a captured flag so a task fails first and
 * then passes, and runs the same session again to show where it resumes.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Core.App.ViewModels;
using RenneZa.Core.App.Views;

namespace RenneZa.Tests;

public class ProgressTests
{
    private sealed class SessionService : BaseService
    {
        /// <summary>
        /// Wraps the protected CreateProgressSession. CurrentIndex is zero-based, so the third of
        /// four tasks reads "Step 3 of 4".
        /// </summary>
        public ProgressBarModel Create(List<ProgressTask> tasks) =>
            CreateProgressSession(tasks, "Device", messageUpdateFormat: x => $"Step {x.CurrentIndex + 1} of {x.Total}");
    }

    /// <summary>
    /// Resolved once, when the class is first used, so Ioc.Default must already be configured by
    /// then.
    /// </summary>
    private static readonly IProgressBarService Service = Ioc.Default.GetRequiredService<IProgressBarService>();

    [AvaloniaFact]
    public async Task SessionRunsTasksInOrderRetriesAndStopsAtTheFirstFailureUntilRunAgain()
    {
        var ran = new List<string>();
        var failuresLeft = 1;
        var broken = true;
        string? reported = null;
        var session = new SessionService().Create(
        [
            new ProgressTask(() => { ran.Add("a"); return Task.CompletedTask; }),
            new ProgressTask(() => { ran.Add("b"); return failuresLeft-- > 0 ? throw new IOException("flaky") : Task.CompletedTask; }) { Retries = 2 },
            new ProgressTask(() => { ran.Add("c"); return broken ? throw new IOException("broken") : Task.CompletedTask; }) { Retries = 2 },
            new ProgressTask(() => { ran.Add("d"); return Task.CompletedTask; }),
        ]);
        session.OnError = error => reported = error;

        await Service.WhenAllAsync(session, CancellationToken.None);

        // Retries = 2 allows two attempts in all. b fails once and then passes (b, b). c fails
        // both times (c, c), and d never starts because the run stops at c.
        Assert.Equal(["a", "b", "b", "c", "c"], ran);
        Assert.Equal("broken", reported);
        Assert.True(session.HasError);
        // Only a and b completed, so progress is 2 and the index stays on c.
        Assert.Equal(2, session.CurrentProgress);
        Assert.Equal("Step 3 of 4", session.CurrentMessage);

        broken = false;
        await Service.WhenAllAsync(session, CancellationToken.None);

        // The second run resumes at c: a and b are not run again, c passes on its first attempt,
        // and d follows.
        Assert.Equal(["a", "b", "b", "c", "c", "c", "d"], ran);
        Assert.True(session.IsComplete);
        Assert.Equal(4, session.CurrentProgress);
    }

    [AvaloniaFact]
    public async Task CollapsibleProgressViewShowsFailuresAndRetriesThem()
    {
        var broken = true;
        var good = new SessionService().Create([new ProgressTask(() => Task.CompletedTask)]);
        var failing = new SessionService().Create([new ProgressTask(() => broken ? throw new IOException("offline") : Task.CompletedTask)]);
        var viewModel = Ioc.Default.GetRequiredService<CollapsibleProgressViewModel>();
        viewModel.Initialize([good, failing], "Programming", (done, total) => $"{done}/{total} done", "All done");
        var window = new Window { Content = viewModel };
        window.Show();
        try
        {
            // Runs every session of the summary at once. RunJobs then flushes the UI queue so the
            // view reflects the results before it is inspected.
            await Task.WhenAll(viewModel.Summary.SourceModels.Select(x => Service.WhenAllAsync(x.Source, CancellationToken.None)));
            Dispatcher.UIThread.RunJobs();

            var view = window.GetVisualDescendants().OfType<CollapsibleProgressView>().Single();
            Assert.True(viewModel.Summary.HasErrors);
            Assert.Equal("1/2 done", viewModel.Summary.ProgressText);
            Assert.Contains(view.GetVisualDescendants().OfType<Button>(), b => b.Content as string == "Retry Failed" && b.IsEffectivelyVisible);

            broken = false;
            viewModel.RetryAllFailedCommand.Execute(null);
            await Service.WhenAllAsync(failing, CancellationToken.None);

            Assert.False(viewModel.Summary.HasErrors);
            Assert.Equal("All done", viewModel.Summary.ProgressText);
            Assert.Equal(100, viewModel.Summary.ProgressPercent);
        }
        finally
        {
            window.Close();
        }
    }
}
