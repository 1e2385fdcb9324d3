using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using RenneZa.Core.App.IO;
using RenneZa.Core.App.Logging;
using RenneZa.Core.App.UI;
using RenneZa.Device.App.Enums;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels
{
    /// <summary>
    /// ViewModel for managing entry code database.
    /// </summary>
    public partial class EntryCodeDatabaseViewModel :
        BaseListViewModel<DeviceEntryCodeModel>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EntryCodeDatabaseViewModel"/> class.
        /// </summary>
        /// <param name="configuration">Configuration instance.</param>
        public EntryCodeDatabaseViewModel(IConfiguration configuration)
            : base(configuration)
        {
            DeviceModel.Configuration = configuration;
            IsMultipleDevices = false;
        }

        #endregion

        #region Observable Properties

        /// <summary>
        /// Shows multiple devices or a single device.
        /// </summary>
        [ObservableProperty]
        private bool _isMultipleDevices;

        /// <summary>
        /// Device model.
        /// </summary>
        [ObservableProperty]
        private DeviceEntryCodeModel _deviceModel;

        /// <summary>
        /// Tool tip of the NTP base time.
        /// </summary>
        [ObservableProperty]
        private string _ntpBaseTimeToolTip;

        /// <summary>
        /// Tool tip of the NTP base time button.
        /// </summary>
        [ObservableProperty]
        private string _ntpBaseTimeButtonToolTip;

        /// <summary>
        /// NTP base time text.
        /// </summary>
        [ObservableProperty]
        private string _ntpBaseTimeText;

        /// <summary>
        /// Indicates whether the NTP base time is in error.
        /// </summary>
        [ObservableProperty]
        private bool _ntpBaseTimeIsError;

        #endregion

        #region Methods

        /// <summary>
        /// Initializes device creates a device information model from a base device.
        /// </summary>
        public void InitializeDevice(IVik96FamilyDevice? device = null)
        {
            // Each call replaces DeviceModel and appends it to both lists without removing models
            // added earlier.
            DeviceModel = new DeviceEntryCodeModel(device);
            DeviceModel.IsRelay1Enabled = true;
            DeviceModel.IsRelay2Enabled = true;

            FullBaseList.Add(DeviceModel);
            FilteredList.Add(DeviceModel);

            // Row checks are cleared before the base time is read. A disconnected device leaves
            // the NTP properties at their previous values.
            ClearRows();
            if (DeviceModel.IsConnected)
            {
                // ReadNtpBaseTime blocks on the device call, so this returns only after the device
                // answers or fails.
                ReadNtpBaseTime();
            }
        }

        /// <summary>
        /// Performs different actions when <see cref="SelectedEntryCode"/> property value changed.
        /// </summary>
        /// <returns>A task to wait for completion.</returns>
        protected override async Task OnSelectedItemChangedAsync()
        {
            await base.OnSelectedItemChangedAsync();
            // Export availability depends on the selection, so it is re-evaluated after each
            // change.
            ExportEntryCodesCommand.NotifyCanExecuteChanged();
        }

        #endregion

        #region Relay Commands

        /// <summary>
        /// Imports entry codes from a text file.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanImportEntryCodes))]
        public async Task ImportEntryCodes()
        {
            // SaveFilepath must be set: a missing value gives an empty string, and new Uri throws
            // on it.
            var start = new Uri(Directory.GetCurrentDirectory(), UriKind.Absolute);
            var target = new Uri(Path.GetDirectoryName(Configuration["SaveFilepath"]) ?? string.Empty);
            var startFolderPath = start.MakeRelativeUri(target).OriginalString;

            // An empty relative URI means both locations are the same, so the current directory is
            // used instead.
            if (string.IsNullOrWhiteSpace(startFolderPath))
            {
                startFolderPath = start.OriginalString;
            }

            var documentFolder = Configuration[@"DocumentFolder"];
            if (!string.IsNullOrWhiteSpace(documentFolder))
            {
                // A stored DocumentFolder wins over the SaveFilepath folder. It is saved as an
                // absolute path, and Path.Combine returns an absolute second part unchanged.
                startFolderPath = Path.Combine(Directory.GetCurrentDirectory(), documentFolder);
            }

            // Open file dialog to import entry codes.
            var files = await GetFilesFromDirAsync(startFolderPath);

            // A cancelled dialog changes nothing, and the configuration is not saved.
            if (files.Length == 0)
            {
                return;
            }

            // The folder is remembered before parsing, so it is kept even if loading fails. Only
            // the first chosen file is imported.
            Configuration[@"DocumentFolder"] = Path.GetDirectoryName(files[0]) ?? string.Empty;
            await SaveConfigurationAsync();

            var extension = Path.GetExtension(files[0]);
            // Any extension other than .json, in any letter case, goes down the CSV path.
            if (extension.ToLower() != ".json")
            {
                var fulleExportCsvColumns = "RELAYFUNCTION,CARD,KEYLESS,FACILITY,RELAY1,RELAY2,ONETIME,ENTRYTYPE,SUNDAY,MONDAY,TUESDAY,WEDNESDAY,THURSDAY,FRIDAY,SATURDAY,STARTTIME,ENDTIME,TENANTNAME";
                var exportCsvColumns = "RELAY,CARD,KEYLESS,FACILITY,RELAY1,RELAY2,ONETIME,ENTRYTYPE,SUNDAY,MONDAY,TUESDAY,WEDNESDAY,THURSDAY,FRIDAY,SATURDAY,STARTTIME,ENDTIME,TENANTNAME";

                // MK64 models expect RELAYFUNCTION as the first column; other models expect RELAY.
                var header = DeviceModel is MK64DeviceEntryCodeModel
                    ? fulleExportCsvColumns + Environment.NewLine
                    : exportCsvColumns + Environment.NewLine;

                await using var stream = File.OpenRead(files[0]);
                using var sr = new StreamReader(stream);
                // Only the first line is compared, with EndsWith, so text before the column list
                // still matches. Names must match in case and order. An empty file falls through
                // to the programmer CSV loader.
                if ((await sr.ReadLineAsync() ?? string.Empty).EndsWith(header.TrimEnd()))
                {
                    await LoadFromAppCsvFileAsync(files[0]);
                }
                else
                {
                    await LoadFromProgrammerCsvFileAsync(files[0]);
                }
            }
            else
            {
                await LoadFromJsonFileAsync(files[0]);
            }

            // The model is marked unsaved after any import, even one that loaded no rows.
            DeviceModel.HasUnsavedChanges = true;
            NotifyCommandAvailability();
        }

        /// <summary>
        /// Export an entry code template.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportTemplate))]
        public async Task ExportTemplate()
        {
            var start = new Uri(Directory.GetCurrentDirectory(), UriKind.Absolute);
            var target = new Uri(Path.GetDirectoryName(Configuration["SaveFilepath"]) ?? string.Empty);
            var startFolderPath = start.MakeRelativeUri(target).OriginalString;

            if (string.IsNullOrWhiteSpace(startFolderPath))
            {
                startFolderPath = start.OriginalString;
            }

            var documentFolder = Configuration[@"DocumentFolder"];
            if (!string.IsNullOrWhiteSpace(documentFolder))
            {
                startFolderPath = Path.Combine(Directory.GetCurrentDirectory(), documentFolder);
            }

            // Open file dialog to choose the export file.
            var filepath = await GetSaveFilepathAsync(startFolderPath);

            if (string.IsNullOrWhiteSpace(filepath))
            {
                return;
            }

            await ExportTemplateAsync(filepath);
        }

        /// <summary>
        /// Export entry codes to a CSV file.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportEntryCodes))]
        public async Task ExportEntryCodes()
        {
            var start = new Uri(Directory.GetCurrentDirectory(), UriKind.Absolute);
            var target = new Uri(Path.GetDirectoryName(Configuration["SaveFilepath"]) ?? string.Empty);
            var startFolderPath = start.MakeRelativeUri(target).OriginalString;

            if (string.IsNullOrWhiteSpace(startFolderPath))
            {
                startFolderPath = start.OriginalString;
            }

            var documentFolder = Configuration[@"DocumentFolder"];
            if (!string.IsNullOrWhiteSpace(documentFolder))
            {
                startFolderPath = Path.Combine(Directory.GetCurrentDirectory(), documentFolder);
            }

            // Open file dialog to choose the export file.
            var filepath = await GetSaveFilepathAsync(startFolderPath);

            if (string.IsNullOrWhiteSpace(filepath))
            {
                return;
            }

            StatusNotificationText = $"Exporting database to {Path.GetFileName(filepath)}. Do not modify any entry codes or attempt to connect to Wice while exporting. Please wait.";
            StatusNotificationColor = StatusNotificationColor.Warning;

            var cancellationToken = TimeoutTokenSource();

            IList<EntryCodeModel>? items = null;
            // The snapshot is built on a thread-pool thread while the loop below polls for it. If
            // the token cancels before the task starts, items stays null and the timeout path
            // runs.
            _ = Task.Run(() => items = DeviceModel.EntryCodes.ToList(), cancellationToken);

            // Default time is 3 seconds.
            var ex = 3 / WaitBusyDelay.TotalSeconds;
            // The counter drops before each fixed 500 ms wait. With WaitBusyDelay at 0.5 s it
            // starts at 6, giving 5 waits (about 2.5 s). A zero WaitBusyDelay gives infinity, so
            // polling then continues until the snapshot arrives.
            while (items == null)
            {
                ex--;
                if (ex <= 0)
                {
                    break;
                }

                await Task.Delay(1000 / 2);
                if (items != null)
                {
                    break;
                }
            }

            // If timed out.
            if (items == null)
            {
                // On timeout no file is written, and the warning above is replaced.
                ShowTimedOutMessage();
                return;
            }

            await ExportEntryCodesAsync(filepath, items);

            ShowSuccessfulMessage();
        }

        /// <summary>
        /// Reads the most recent entry logged to a last-read card.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanReadLastCardInformation))]
        public async Task ReadLastCardInformation()
        {
            // Mock devices, devices still connecting, and calls with no focused row return
            // silently, without a status message.
            if (SelectedEntryCode == null || DeviceModel.IsConnecting || DeviceModel.IsMockDevice)
            {
                return;
            }

            // The read covers every checked row, not only the focused one.
            var selectedItems = DeviceModel.EntryCodes
                .Where(i => i.IsChecked)
                .ToList();

            // The number of checked rows must be from 1 to MaxReadLastCardInformationCallCount.
            if ((selectedItems.Count == 0) ||
                (selectedItems.Count > ClientExtensions.MaxReadLastCardInformationCallCount))
            {
                if (selectedItems.Count == 0)
                {
                    StatusNotificationText = "You should select at least one row.";
                }
                else
                {
                    StatusNotificationText = $"You can't select more than {ClientExtensions.MaxReadLastCardInformationCallCount} rows.";
                }

                StatusNotificationColor = StatusNotificationColor.Failure;

                // Show message in the status bar.
                WeakReferenceMessenger.Default.Send(new StatusNotificationChangeMessage());
                return;
            }

            IsLoading = true;
            // The 2% start is queued at Loaded priority, so the loop may begin from the earlier
            // value.
            _ = DispatcherExtension.DispatchAsync(
                   Dispatcher.UIThread,
                   () => WaitProgressBarPercentage = 2,
                   DispatcherPriority.Loaded);

            // This is a fixed animation, not real progress. The counter allows 9 steps of +10
            // every 100 ms, so starting from 0 the bar reaches 90 after about 0.9 s, before the
            // device read begins.
            var ex = 10;
            var percentage = WaitProgressBarPercentage;
            while (WaitProgressBarPercentage < 90)
            {
                ex--;
                if (ex <= 0)
                {
                    break;
                }

                percentage += 10;
                await Task.Delay(1000 / 10);

                WaitProgressBarPercentage = percentage;
            }

            var exeFullPath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            var exeFolder = Path.GetDirectoryName(exeFullPath) ?? string.Empty;
            var logFilePath = Path.Combine(exeFolder, $"{DateTime.Now.ToString("yyyyMMddHHmmssfff")}.txt");
            var cancellationToken = TimeoutTokenSource();

            var logger = new TextFileLogger(logFilePath);
            // The ?? only covers a null Task returned by the call; BaseClient itself must be
            // non-null by this point.
            await (DeviceModel.BaseClient!.ReadAllLastCardInformationAsync(
                selectedItems,
                logger,
                cancellationToken) ?? Task.CompletedTask);

            WaitProgressBarPercentage = 100;

            // The reset to 0 is queued on the UI thread after the bar is set to 100.
            _ = DispatcherExtension.DispatchAsync(
                Dispatcher.UIThread,
                () => WaitProgressBarPercentage = 0,
                DispatcherPriority.Loaded);

            // Rows are refreshed with whatever was read, even when the read timed out.
            DeviceModel.EntryCodes.UpdateAll(true);

            IsLoading = false;

            // On timeout, the partial results stay applied, and the success message and command
            // refresh are skipped.
            if (cancellationToken.IsCancellationRequested)
            {
                ShowTimedOutMessage();
                return;
            }

            ShowSuccessfulMessage();

            NotifyCommandAvailability();

            // Show message in the status bar.
            WeakReferenceMessenger.Default.Send(new StatusNotificationChangeMessage());
        }

        /// <summary>
        /// Shows all the event logs for this entry.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanOpenEventLog))]
        public void OpenEventLog()
        {
            if (SelectedEntryCode == null || SelectedEntryCode.CustomEventLogPairs.Count < 1)
            {
                return;
            }
        }

        /// <summary>
        /// Clears selected row entry.
        /// </summary>
        [RelayCommand]
        public void ClearRows()
        {
            // Cascading is off while unchecking, so each row is cleared on its own. Afterwards it
            // is set to true, not back to its earlier value. ToList copies SelectedItems before
            // the rows change.
            AutoGroupCascadingRelayCheckboxes = false;
            SelectedItems.ToList().ForEach(i => i.IsChecked = false);
            AutoGroupCascadingRelayCheckboxes = true;
            NotifyCommandAvailability();
        }

        /// <summary>
        /// Reverts changes made to entry code logs.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRevertChanges))]
        public async Task RevertChanges()
        {
            // Ask the user just in case they accidentally pressed it.
            if (!await ConfirmRevertChanges())
            {
                return;
            }

            // This runs only after the user confirms; declining leaves all edits in place.
            DeviceModel.EntryCodes.RevertChanges();
            NotifyCommandAvailability();

            // Show message in the status bar.
            WeakReferenceMessenger.Default.Send(new StatusNotificationChangeMessage());
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Checks and reads NTP base start time and all related properties.
        /// </summary>
        [RelayCommand]
        private void ReadNtpBaseTime()
        {
            try
            {
                // The async read is blocked on and no token is passed. A null BaseClient gives
                // null here, which is shown as base date 0001-01-01.
                var ntpBaseDate = DeviceModel.BaseClient?.ReadNtpBaseDateAsync().GetAwaiter().GetResult();
                var ntpBaseDateFormatted = DateTime.MinValue.ToString("yyyy-MM-dd");
                if (ntpBaseDate is DateTimeOffset offset)
                {
                    ntpBaseDateFormatted = offset.Date.ToString("yyyy-MM-dd");
                }

                // A base date at or after the current UTC instant counts as set. A past or missing
                // date produces the prompt to set it.
                var ntpBase = ntpBaseDate is DateTimeOffset date1 && date1 >= DateTimeOffset.UtcNow
                    ? $"Current base time set. (Year:{ntpBaseDateFormatted}, Second:#xxxxxx)"
                    : "Sets base date to connected device current date and clears derived timestamps from saved entry times.";

                // The branch is chosen by the message prefix, so rewording "Current" above changes
                // which branch runs.
                if (ntpBase.StartsWith("Current"))
                {
                    NtpBaseTimeText = ntpBase;
                    NtpBaseTimeToolTip = ntpBase;
                    NtpBaseTimeButtonToolTip = "Updates connected device date to today's local date; weekly entries are unaffected.";
                    NtpBaseTimeIsError = false;
                }
                else
                {
                    NtpBaseTimeText = ntpBase;
                    NtpBaseTimeToolTip = ntpBase;
                    NtpBaseTimeButtonToolTip = $"{ntpBase} Current base date is {ntpBaseDateFormatted}.";
                    NtpBaseTimeIsError = true;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled read is not flagged as an error, unlike a past base date.
                NtpBaseTimeText = "No current base time.";
                NtpBaseTimeToolTip = "No current base time.";
                NtpBaseTimeButtonToolTip = "Sets base date to connected device current date and clears derived timestamps from saved entry times.";
                NtpBaseTimeIsError = false;
            }
            catch (Exception ex)
            {
                // Other failures are also not flagged; only here does the exception text go into
                // the tooltip.
                NtpBaseTimeText = "No current base time.";
                NtpBaseTimeToolTip = $"No current base time. {ex.Message}";
                NtpBaseTimeButtonToolTip = "Sets base date to connected device current date and clears derived timestamps from saved entry times.";
                NtpBaseTimeIsError = false;
            }
        }
        #endregion
    }
}
