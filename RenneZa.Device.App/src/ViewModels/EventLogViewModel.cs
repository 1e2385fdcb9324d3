using System.Windows.Input;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The event log of one device: downloads its records (all, or only the unread ones) with progress and lists them
/// decoded, marks them all as read, exports the listed rows to CSV, and sets the device's two logging options.
/// </summary>
public partial class EventLogViewModel : BaseListViewModel<EventLog>
{
    private readonly IEventLogService _eventLogService;
    private readonly IEventLogCsvService _eventLogCsvService;
    private readonly IOfflineMigrationService _offlineMigrationService;
    private readonly ICurrentProjectSession _currentProjectSession;
    private readonly CancellationTokenSource _cancellation = new();
    private bool _isReadingOptions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private DeviceModel? _device;
    [ObservableProperty] private bool _unreadOnly;
    [ObservableProperty] private bool _logDialPadErrors;
    [ObservableProperty] private bool _displayLiveLogging;
    [ObservableProperty] private ProgressBarViewModel? _progress;

    public EventLogViewModel(IEventLogService eventLogService, IEventLogCsvService eventLogCsvService,
        IOfflineMigrationService offlineMigrationService, ICurrentProjectSession currentProjectSession)
    {
        _eventLogService = eventLogService;
        _eventLogCsvService = eventLogCsvService;
        _offlineMigrationService = offlineMigrationService;
        _currentProjectSession = currentProjectSession;
    }

    public string Title => Device == null ? "Event Log" : $"Event Log - {Device.DisplayName}";

    public ICommand DownloadCommand => CreateCommand(Download);

    /// <summary>
    /// Replaces the rows with the records read; a failed or cancelled read leaves them as they were.
    /// </summary>
    private async Task Download()
    {
        if (Device == null)
            return;

        var (entryCodeNames, phoneNumberNames) = await GetTenantNames(Device);
        List<EventLog>? entries = null;
        var session = _eventLogService.LoadEventLogFromDevice(Device, entryCodeNames, phoneNumberNames,
            x => entries = x, _cancellation.Token, UnreadOnly);
        session.OnError = message => NotifyError("Event Log", message);
        Progress = CreateProgressBarViewModel(session);
        await ProgressBarService.WhenAllAsync(session, _cancellation.Token);

        if (entries == null)
            return;
        FullBaseList.Clear();
        FullBaseList.AddRange(entries);
    }

    /// <summary>
    /// The tenant names of the device's offline copy in the current project, by position (entry codes, then phone
    /// entries); none when it has no such copy.
    /// </summary>
    private async Task<(string[], string[])> GetTenantNames(DeviceModel device)
    {
        await _offlineMigrationService.OfflineMigrationSemaphore.WaitAsync();
        try
        {
            var project = await _currentProjectSession.GetCurrentProject();
            var offlineCopy = (await _offlineMigrationService.GetAllOfflineDtos())
                .FirstOrDefault(x => x.MacAddress == device.MacAddress && x.ProjectModel?.Id == project?.Id);
            return (offlineCopy?.EntryCodes.GetOrEmpty().Select(x => x.TenantName).ToArray() ?? [],
                offlineCopy?.PhoneEntries.GetOrEmpty().Select(x => x.TenantName).ToArray() ?? []);
        }
        finally
        {
            _offlineMigrationService.OfflineMigrationSemaphore.Release();
        }
    }

    public ICommand MarkAllAsReadCommand => CreateCommand(MarkAllAsRead);

    private async Task MarkAllAsRead()
    {
        if (Device == null)
            return;

        await _eventLogService.MarkAllAsRead(Device);
        NotifySuccess("Event Log", $"All events of {Device.DisplayName} are marked as read.");
    }

    public ICommand ExportCommand => CreateCommand(Export);

    private async Task Export()
    {
        if (Device == null)
            return;

        var records = FilteredBaseList.Select(x => new EventLogEntryDto
        {
            Timestamp = x.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
            LogType = x.LogType,
            DoorStatus = x.DoorStatus,
            SpeedDialInfo = x.SpeedDialInfo,
            PositionInfo = x.PositionInfo,
            IsError = x.IsError
        }).ToList();
        await _eventLogCsvService.ExportRecordsAsync($"{Device.DisplayName} Event Log {DateTime.Now:yyyy-MM-dd}", records);
    }

    /// <summary>
    /// A change the user makes is written to the device at once; the values read at load are not written back.
    /// </summary>
    partial void OnLogDialPadErrorsChanged(bool value)
    {
        if (!_isReadingOptions && Device != null)
            _eventLogService.SetLogDialPadErrors(Device, value).FireAndForget();
    }

    partial void OnDisplayLiveLoggingChanged(bool value)
    {
        if (!_isReadingOptions && Device != null)
            _eventLogService.SetDisplayLiveLogging(Device, value).FireAndForget();
    }

    public override async Task LoadAsync()
    {
        if (Device != null)
        {
            try
            {
                _isReadingOptions = true;
                LogDialPadErrors = await _eventLogService.GetLogDialPadErrors(Device);
                DisplayLiveLogging = await _eventLogService.GetDisplayLiveLogging(Device);
            }
            catch (Exception ex)
            {
                NotifyError("Event Log", $"Failed to read the logging options: {ex.Message}");
            }
            finally
            {
                _isReadingOptions = false;
            }

            await Download();
        }

        await base.LoadAsync();
    }

    public override async Task UnloadAsync()
    {
        // A download still running stops at its next block.
        await _cancellation.CancelAsync();
        await base.UnloadAsync();
    }
}
