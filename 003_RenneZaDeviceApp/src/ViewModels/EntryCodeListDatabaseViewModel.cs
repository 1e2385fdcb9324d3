using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using RenneZa.Core.App.UI;
using RenneZa.Device.App.Enums;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels
{
    /// <summary>
    /// ViewModel for managing entry code database.
    /// </summary>
    public partial class EntryCodeListDatabaseViewModel :
        BaseListViewModel<DeviceEntryCodeModel>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EntryCodeListDatabaseViewModel"/> class.
        /// </summary>
        /// <param name="configuration">Configuration instance.</param>
        public EntryCodeListDatabaseViewModel(IConfiguration configuration)
            : base(configuration)
        {
            // IsMultipleDevices is get-only and set only here, so it is always true in this view.
            IsMultipleDevices = true;
        }

        #endregion

        #region Observable Properties

        /// <summary>
        /// Shows multiple devices or a single device.
        /// </summary>
        public bool IsMultipleDevices { get; }

        /// <summary>
        /// Device has been checked.
        /// </summary>
        [ObservableProperty]
        private bool _isAnyDeviceChecked;

        /// <summary>
        /// All devices have been checked.
        /// </summary>
        [ObservableProperty]
        private bool _isAllChecked;

        /// <summary>
        /// Selected device.
        /// </summary>
        [ObservableProperty]
        private DeviceEntryCodeModel _selectedDevice = null!;
        #endregion

        #region Relay Commands

        /// <summary>
        /// Imports entry codes from a text file.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanImportEntryCodes))]
        public async Task ImportEntryCodes()
        {
            // SaveFilepath must be set: a missing value makes new Uri throw. A non-empty
            // DocumentFolder replaces this start folder.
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

            // Open file dialog to import entry codes.
            var files = await GetFilesFromDirAsync(startFolderPath);

            // A cancelled dialog leaves the configuration and lists unchanged.
            if (files.Length == 0)
            {
                return;
            }

            // The folder of the first file is saved before parsing; only that first file is
            // imported.
            Configuration[@"DocumentFolder"] = Path.GetDirectoryName(files[0]) ?? string.Empty;
            await SaveConfigurationAsync();

            var extension = Path.GetExtension(files[0]);
            if (extension.ToLower() != ".json")
            {
                var fulleExportCsvColumns = "RELAYFUNCTION,CARD,KEYLESS,FACILITY,RELAY1,RELAY2,ONETIME,ENTRYTYPE,SUNDAY,MONDAY,TUESDAY,WEDNESDAY,THURSDAY,FRIDAY,SATURDAY,STARTTIME,ENDTIME,TENANTNAME";
                var exportCsvColumns = "RELAY,CARD,KEYLESS,FACILITY,RELAY1,RELAY2,ONETIME,ENTRYTYPE,SUNDAY,MONDAY,TUESDAY,WEDNESDAY,THURSDAY,FRIDAY,SATURDAY,STARTTIME,ENDTIME,TENANTNAME";

                // The header follows SelectedDevice. When it is null or not MK64, the RELAY header
                // is expected.
                var header = SelectedDevice is MK64DeviceEntryCodeModel
                    ? fulleExportCsvColumns + Environment.NewLine
                    : exportCsvColumns + Environment.NewLine;

                await using var stream = File.OpenRead(files[0]);
                using var sr = new StreamReader(stream);
                // Only the first line is compared, with EndsWith; names must match in case and
                // order. An empty file goes to the programmer loader.
                if ((await sr.ReadLineAsync() ?? string.Empty).EndsWith(header.TrimEnd()))
                {
                    await LoadFromAppCsvFileAsync(files[0]);
                }
                else
                {
                    // This call differs from the single-device view only by the extra true
                    // argument.
                    await LoadFromProgrammerCsvFileAsync(files[0], true);
                }
            }
            else
            {
                await LoadFromJsonFileAsync(files[0]);
            }

            // Every model in the full list is marked unsaved, not just the selected device.
            foreach (var model in FullBaseList)
            {
                model.HasUnsavedChanges = true;
            }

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
        /// Adds the selected row to multiple devices.
        /// </summary>
        [RelayCommand]
        public void AddToSelectedDevices()
        {
            if (SelectedEntryCode is null)
            {
                return;
            }

            // This sets the focused row only, while the loop below flags and checks every selected
            // row. The null check covers SelectedEntryCode alone.
            SelectedEntryCode.CheckboxVisibility = IsMultipleDevices;
            foreach (var entryCodeModel in SelectedItems)
            {
                entryCodeModel.IsMultipleDevices = true;
                entryCodeModel.IsChecked = true;
            }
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
            // Only checked rows of SelectedDevice are exported; if none are checked, an empty list
            // is still passed on.
            _ = Task.Run(() => items = SelectedDevice.EntryCodes
                .Where(i => i.IsChecked)
                .ToList(), cancellationToken);

            // Default time is 3 seconds.
            var ex = 3 / WaitBusyDelay.TotalSeconds;
            // The counter starts at 3 / WaitBusyDelay seconds and drops before each fixed 500 ms
            // wait. With a 0.5 s delay that gives 5 waits, about 2.5 s.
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
                // On timeout no file is written, and the exporting warning is replaced.
                ShowTimedOutMessage();
                return;
            }

            await ExportEntryCodesAsync(filepath, items);

            ShowSuccessfulMessage();
        }
        #endregion
    }
}
