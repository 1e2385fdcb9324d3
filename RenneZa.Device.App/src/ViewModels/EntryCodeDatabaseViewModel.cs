using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CsvHelper;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels
{
    /// <summary>
    /// ViewModel for managing entry code database.
    /// </summary>
    public partial class EntryCodeDatabaseViewModel :
        BaseListViewModel<EntryCodeModel>
    {
        /// <summary>
        /// The unit's reader holds one card, so its number and facility go into one row at a time.
        /// </summary>
        private const int MaxReadLastCardInformationCallCount = 1;

        private readonly IEntryCodeCsvService _entryCodeCsvService;

        private readonly IGenericDeviceCommunicationService _deviceCommunicationService;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EntryCodeDatabaseViewModel"/> class.
        /// </summary>
        public EntryCodeDatabaseViewModel(IEntryCodeCsvService entryCodeCsvService,
            IGenericDeviceCommunicationService deviceCommunicationService)
        {
            _entryCodeCsvService = entryCodeCsvService;
            _deviceCommunicationService = deviceCommunicationService;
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
        private DeviceEntryCodeModel _deviceModel = null!;

        /// <summary>
        /// Tool tip of the NTP base time.
        /// </summary>
        [ObservableProperty]
        private string? _ntpBaseTimeToolTip;

        /// <summary>
        /// Tool tip of the NTP base time button.
        /// </summary>
        [ObservableProperty]
        private string? _ntpBaseTimeButtonToolTip;

        /// <summary>
        /// NTP base time text.
        /// </summary>
        [ObservableProperty]
        private string? _ntpBaseTimeText;

        /// <summary>
        /// Indicates whether the NTP base time is in error.
        /// </summary>
        [ObservableProperty]
        private bool _ntpBaseTimeIsError;

        /// <summary>
        /// A device read is under way.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        #endregion

        /// <summary>
        /// The focused row: the first of the selected rows.
        /// </summary>
        public EntryCodeModel? SelectedEntryCode => SelectedFilteredBaseList.FirstOrDefault();

        /// <summary>
        /// The selected rows.
        /// </summary>
        public IList<EntryCodeModel> SelectedItems => SelectedFilteredBaseList;

        #region Methods

        /// <summary>
        /// Shows the entry codes of a device as loaded from it.
        /// </summary>
        public void InitializeDevice(DeviceEntryCodeModel device)
        {
            // Each call replaces DeviceModel and appends its codes to the list without removing
            // codes added earlier.
            DeviceModel = device;

            FullBaseList.AddRange(DeviceModel.EntryCodes);

            // Row checks are cleared before the base time is read. A disconnected device leaves
            // the NTP properties at their previous values.
            ClearRows();
            if (DeviceModel.DeviceModel.DeviceStatus is DeviceStatus.Connected or DeviceStatus.AuthenticatedButNotAccessControlCode)
            {
                // The read runs on; its result or failure lands in the NTP properties.
                _ = ReadNtpBaseTime();
            }
        }

        /// <summary>
        /// Performs different actions when the selected rows change.
        /// </summary>
        protected override void OnSelectedCollectionChanged()
        {
            base.OnSelectedCollectionChanged();
            OnPropertyChanged(nameof(SelectedEntryCode));
            // Export availability depends on the selection, so it is re-evaluated after each
            // change.
            ExportEntryCodesCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Puts the selected rows on the clipboard as CSV lines, in the columns of the entry code
        /// files.
        /// </summary>
        public void CopySelectedEntryCodes(IList selectedItems)
        {
            using var writer = new StringWriter();
            using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
            {
                csv.WriteRecords(selectedItems.OfType<EntryCodeModel>().Select(x => x.ToModel()));
            }

            TopLevelHelper.GetTopLevel().Clipboard?.SetTextAsync(writer.ToString()).FireAndForget();
        }

        private void NotifyCommandAvailability()
        {
            ImportEntryCodesCommand.NotifyCanExecuteChanged();
            ExportEntryCodesCommand.NotifyCanExecuteChanged();
            ReadLastCardInformationCommand.NotifyCanExecuteChanged();
            RevertChangesCommand.NotifyCanExecuteChanged();
        }

        private bool CanImportEntryCodes() => !IsLoading;

        private bool CanExportTemplate() => true;

        private bool CanExportEntryCodes() => FullBaseList.Count > 0;

        private bool CanReadLastCardInformation() => !IsLoading && DeviceModel?.DeviceModel.IsCardReaderSupported == true;

        private bool CanRevertChanges() => FullBaseList.Count > 0;

        partial void OnIsLoadingChanged(bool value) => NotifyCommandAvailability();

        /// <summary>
        /// Asks before the edits are dropped.
        /// </summary>
        private async Task<bool> ConfirmRevertChanges()
        {
            return await MessageBoxManager.GetMessageBoxStandard("Revert Changes",
                "Revert every entry code of this device to the values loaded from it?", ButtonEnum.YesNo)
                .ShowWindowDialogAsync(WindowHelper.GetActiveWindow()) == ButtonResult.Yes;
        }

        #endregion

        #region Relay Commands

        /// <summary>
        /// Opens the add dialog on the first empty entry code and puts the new code where it says.
        /// </summary>
        [RelayCommand]
        public async Task AddEntryCode()
        {
            AddEntryCodeViewModel? added = null;
            await Ioc.Default.GetRequiredService<AddEntryCodeWindow>().ShowWithActiveWindow<AddEntryCodeViewModel>(viewModel =>
            {
                viewModel.Index = FullBaseList.FirstOrDefault(x => x.IsEmpty)?.Index ?? 1;
                // The door-strike relays of the device are the ones a new code opens.
                viewModel.IsRelay1Enabled = DeviceModel.IsRelay1Enabled;
                viewModel.IsRelay2Enabled = DeviceModel.IsRelay2Enabled;
                added = viewModel;
            });

            if (added is not { IsCompleted: true })
            {
                return;
            }

            var entryCode = FullBaseList.FirstOrDefault(x => x.Index == added.Index);
            if (entryCode == null)
            {
                NotifyError("Add Entry Code", $"This device has no entry code {added.Index}.");
                return;
            }

            entryCode.CopyFrom(added.ToDto());
            DeviceModel.HasUnsavedChanges = true;
            StrongReferenceMessenger.Default.Send(new ScrollEntryCodeIntoViewMessage(entryCode));
            NotifyCommandAvailability();
        }

        /// <summary>
        /// Imports entry codes from a CSV file.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanImportEntryCodes))]
        public async Task ImportEntryCodes()
        {
            // Open file dialog to import entry codes. A cancelled dialog changes nothing.
            List<EntryCode>? records;
            try
            {
                records = await _entryCodeCsvService.GetRecordsAsync();
            }
            catch (Exception ex)
            {
                NotifyError("Import Entry Codes", ex.Message);
                return;
            }

            // Only the codes that are set are taken, each into the next empty entry code.
            var notImported = DeviceModel.Import(records.GetOrEmpty());
            if (notImported > 0)
            {
                NotifyWarning("Import Entry Codes", $"{notImported} entry codes found no empty entry code and were not imported.");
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
            // Open file dialog to choose the export file.
            try
            {
                await _entryCodeCsvService.ExportTemplateAsync(DeviceModel.DeviceModel.DisplayName + " - Entry Codes Template.csv", true);
            }
            catch (Exception ex)
            {
                NotifyError("Export Template", ex.Message);
            }
        }

        /// <summary>
        /// Export entry codes to a CSV file.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportEntryCodes))]
        public async Task ExportEntryCodes()
        {
            // Every entry code of the device is exported, the empty ones included.
            IList<EntryCodeModel> items = DeviceModel.EntryCodes.ToList();

            // Open file dialog to choose the export file.
            try
            {
                await _entryCodeCsvService.ExportRecordsAsync(DeviceModel.DeviceModel.DisplayName + " - Entry Codes.csv",
                    items.Select(x => x.ToModel()).ToList(), true);
            }
            catch (Exception ex)
            {
                NotifyError("Export Entry Codes", ex.Message);
            }
        }

        /// <summary>
        /// Reads the card last presented to the unit's reader into the checked row.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanReadLastCardInformation))]
        public async Task ReadLastCardInformation()
        {
            // Devices that are not connected, and calls with no focused row return silently,
            // without a status message.
            if (SelectedEntryCode == null || DeviceModel.DeviceModel.DeviceStatus is not (DeviceStatus.Connected or DeviceStatus.AuthenticatedButNotAccessControlCode))
            {
                return;
            }

            // The read covers every checked row, not only the focused one.
            var selectedItems = DeviceModel.EntryCodes
                .Where(i => i.IsChecked)
                .ToList();

            // The number of checked rows must be from 1 to MaxReadLastCardInformationCallCount.
            if ((selectedItems.Count == 0) ||
                (selectedItems.Count > MaxReadLastCardInformationCallCount))
            {
                if (selectedItems.Count == 0)
                {
                    NotifyWarning("Read Last Card", "You should select at least one row.");
                }
                else
                {
                    NotifyWarning("Read Last Card", $"You can't select more than {MaxReadLastCardInformationCallCount} rows.");
                }

                return;
            }

            IsLoading = true;
            try
            {
                var cardNumber = await _deviceCommunicationService.GetCardNumber(DeviceModel.DeviceModel);
                var facilityCode = await _deviceCommunicationService.GetFacilityCode(DeviceModel.DeviceModel);

                // Rows are refreshed with what was read.
                selectedItems.ForEach(x =>
                {
                    x.CardNumber = cardNumber.ToString();
                    x.FacilityCode = facilityCode.ToString();
                });
                NotifySuccess("Read Last Card", $"Card {cardNumber}, facility {facilityCode}.");
            }
            catch (Exception ex)
            {
                NotifyError("Read Last Card", ex.Message);
            }
            finally
            {
                IsLoading = false;
            }

            NotifyCommandAvailability();
        }

        /// <summary>
        /// Clears the checks of the selected rows.
        /// </summary>
        [RelayCommand]
        public void ClearRows()
        {
            // ToList copies SelectedItems before the rows change.
            SelectedItems.ToList().ForEach(i => i.IsChecked = false);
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
            DeviceModel.EntryCodes.ForEach(x => x.RevertChanges());
            DeviceModel.HasUnsavedChanges = false;
            NotifyCommandAvailability();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Checks and reads NTP base start time and all related properties.
        /// </summary>
        [RelayCommand]
        private async Task ReadNtpBaseTime()
        {
            try
            {
                var ntpBase = await _deviceCommunicationService.GetNtpBaseTime(DeviceModel.DeviceModel);

                // A base time read with no NTP or time zone error counts as set. Otherwise the
                // prompt to set it is shown.
                if (!ntpBase.IsError)
                {
                    NtpBaseTimeText = ntpBase.DisplayText;
                    NtpBaseTimeToolTip = ntpBase.ToolTip;
                    NtpBaseTimeButtonToolTip = "Updates connected device date to today's local date; weekly entries are unaffected.";
                    NtpBaseTimeIsError = false;
                }
                else
                {
                    NtpBaseTimeText = ntpBase.DisplayText;
                    NtpBaseTimeToolTip = ntpBase.ToolTip;
                    NtpBaseTimeButtonToolTip = $"Sets base date to connected device current date and clears derived timestamps from saved entry times. Current base time is {ntpBase.DisplayText}.";
                    NtpBaseTimeIsError = true;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled read is not flagged as an error, unlike a missing base time.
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
