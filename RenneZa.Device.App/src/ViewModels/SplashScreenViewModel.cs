using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Device.App.ViewModels;

public partial class SplashScreenViewModel : ObservableObject
{
    private readonly List<Job> _jobs = new List<Job>();

    [ObservableProperty]
    private string _message = "Starting application...";

    public SplashScreenViewModel()
    {
    }

    /// <summary>
    /// add a job to be run when the application presents the splash screen.
    /// </summary>
    /// <param name="task"></param>
    public void AddJob(Func<Task> task)
    {
        this._jobs.Add(new Job
        {
            Task = task
        });
    }

    /// <summary>
    /// run the jobs collected, displaying any error messages that occur.
    /// this is an async void because the this function should not be
    /// awaited, as the init function expects an Action, not a Task, otherwise it'll
    /// freeze the splash screen
    /// </summary>
    public async void RunJobs()
    {
        try
        {
            // Jobs run one at a time in the order they were added, and each is awaited before the
            // next starts.
            foreach (var job in this._jobs)
            {
                await job.Task();
            }
        }
        catch (Exception e)
        {
            // The first failing job stops the rest, and its error replaces the splash message
            // instead of being rethrown.
            Message = "Failed to start application - " + e.Message;
        }
    }

    private class Job
    {
        public Func<Task> Task { get; set; }
    }
}
