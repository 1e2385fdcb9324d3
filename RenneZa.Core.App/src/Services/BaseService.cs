/*
 * Base for services: on construction each instance registers with the shared messenger and gets a
 * logger named after its runtime type. Subclasses build progress models resolved from the IoC
 * container, filled in list order with the given tasks, name and message format, and reach
 * notifications through the container.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using RenneZa.Core.App.Models;

namespace RenneZa.Core.App.Services;

public class BaseService : IBaseService
{
    protected Logger Logger { get; }

    public BaseService()
    {
        // The strong-reference messenger keeps this instance alive until it is unregistered.
        StrongReferenceMessenger.Default.RegisterAll(this);
        // Uses the subclass's runtime name, so "DownloadService" logs as "Download".
        Logger = LogManager.GetLogger(GetType().Name.Replace("Service", ""));
    }


    protected ProgressBarModel CreateProgressSession(List<ProgressTask> tasks, string? name = null, string? hoverText = null,
        Func<(int CurrentIndex, int Total), string>? messageUpdateFormat = null)
    {
        var model = Ioc.Default.GetRequiredService<ProgressBarModel>();
        model.MessageUpdateFormat = messageUpdateFormat;
        foreach (var task in tasks)
        {
            model.ProgressTasks.Add(task);
        }

        model.Name = name;
        model.HoverText = hoverText;
        return model;
    }

    protected AggregateProgressBarModel CreateAggregateProgressSession(List<ProgressTaskStream> tasks, string? name = null,
        Func<(int CurrentIndex, int Total), string>? messageUpdateFormat = null)
    {
        var model = Ioc.Default.GetRequiredService<AggregateProgressBarModel>();
        model.MessageUpdateFormat = messageUpdateFormat;
        foreach (var task in tasks)
        {
            model.ProgressStreams.Add(task);
        }

        model.Name = name;
        return model;
    }


    /// <summary>
    /// Resolved on every access, not cached.
    /// </summary>
    protected INotificationService NotificationService => Ioc.Default.GetRequiredService<INotificationService>();
}
