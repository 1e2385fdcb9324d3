/*
 * Awaits a task without blocking the caller and turns any exception into an error notification and
 * a log entry named after the calling member, which CallerMemberName fills in.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.Services;
using NLog;

namespace RenneZa.Core.App.Extensions;

public static class TaskExtensions
{
    public static async void FireAndForget(this Task task, [CallerMemberName] string callerName = "")
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            Ioc.Default.GetRequiredService<INotificationService>()
                .NotifyError($"Command Exception {callerName}", ex.Message);
            LogManager.GetLogger(callerName).Error(ex);
        }
    }
}
