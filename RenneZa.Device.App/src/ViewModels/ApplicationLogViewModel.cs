/*
 * Shows the application log as a filterable list. LoadAsync seeds it from the log service's cache
 * and fills the level and source filter choices. Each NewLogMessage received afterwards is
 * appended on the UI thread. ExportAsync writes rows to a text file the user picks, and the device
 * debug window calls it too.
 */
using System.Windows.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.Filtering;
using RenneZa.Core.App.Helpers;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The application log window (Ctrl+Shift+L): the lines the LogService target keeps, then each new
/// one, filtered by level and source.
/// </summary>
public class ApplicationLogViewModel : FilterableListViewModel<LogModel>, IRecipient<NewLogMessage>
{
    private readonly ILogService _logService;

    public ApplicationLogViewModel(ILogService logService)
    {
        _logService = logService;
        // Both filters are value dropdowns. Only Level passes a header text.
        LevelFilter = AddFilter(nameof(LogModel.LogLevel), ColumnFilterType.ValueDropdown, "Level");
        SourceFilter = AddFilter(nameof(LogModel.Source), ColumnFilterType.ValueDropdown);
    }

    public ColumnFilterModel LevelFilter { get; }
    public ColumnFilterModel SourceFilter { get; }

    public override async Task LoadAsync()
    {
        ReplaceBaseList(new(_logService.GetCachedLogs()));
        // This runs after the list is replaced, so the dropdowns offer the levels and sources of
        // the cached lines.
        PopulateFilterValues();
        await base.LoadAsync();
    }

    /// <summary>
    /// Messages may come from other threads, so the append is posted to the UI dispatcher. A level
    /// or source not seen before is added to its dropdown, so it can be picked without reloading.
    /// </summary>
    public void Receive(NewLogMessage message) => Dispatcher.UIThread.Post(() =>
    {
        FullBaseList.Add(message.Value);
        foreach (var (filter, value) in new (ColumnFilterModel, object)[] { (LevelFilter, message.Value.LogLevel), (SourceFilter, message.Value.Source) })
        {
            if (!filter.AvailableValues.Contains(value))
                filter.AvailableValues.Add(value);
        }
    });

    /// <summary>
    /// Exports only the rows that pass the current filters.
    /// </summary>
    public ICommand ExportLogsCommand => CreateCommand(() => ExportAsync(FilteredBaseList, "application-log.txt"));

    /// <summary>
    /// Saves the rows as text, one line each (time, level, source, device, message), to a file the
    /// user picks.
    /// </summary>
    internal static async Task ExportAsync(IEnumerable<LogModel> logs, string fileName)
    {
        var file = await TopLevelHelper.GetTopLevel().StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Logs",
            SuggestedFileName = fileName,
            DefaultExtension = "txt"
        });
        // A cancelled picker yields null, and nothing is written.
        if (file == null)
            return;
        await using var writer = new StreamWriter(await file.OpenWriteAsync());
        foreach (var log in logs)
            await writer.WriteLineAsync($"{log.Date:yyyy-MM-dd HH:mm:ss.fff}\t{log.LogLevel}\t{log.Source}\t{log.DeviceName}\t{log.Message}");
    }
}
