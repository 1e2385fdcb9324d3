using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels
{
    /// <summary>
    /// ViewModel for managing entry code database.
    /// </summary>
    public partial class EntryCodeListDatabaseViewModel :
        BaseListViewModel<DeviceEntryCodeModel>
    {
        private readonly IEntryCodeService _entryCodeService;

        private readonly IEntryCodeCsvService _entryCodeCsvService;

        /// <summary>
        /// One view model per device, so a device shown again keeps its selection.
        /// </summary>
        private readonly Dictionary<DeviceEntryCodeModel, EntryCodeDatabaseViewModel> _deviceViewModels = new();

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EntryCodeListDatabaseViewModel"/> class.
        /// </summary>
        public EntryCodeListDatabaseViewModel(IEntryCodeService entryCodeService, IEntryCodeCsvService entryCodeCsvService)
        {
            _entryCodeService = entryCodeService;
            _entryCodeCsvService = entryCodeCsvService;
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
        private DeviceEntryCodeModel? _selectedDevice;

        /// <summary>
        /// The entry codes of the selected device.
        /// </summary>
        [ObservableProperty]
        private EntryCodeDatabaseViewModel? _selectedDeviceViewModel;

        /// <summary>
        /// The last write to the devices.
        /// </summary>
        [ObservableProperty]
        private AggregateProgressBarModel? _writeProgress;
        #endregion

        /// <summary>
        /// The focused row of the selected device.
        /// </summary>
        public EntryCodeModel? SelectedEntryCode => SelectedDeviceViewModel?.SelectedEntryCode;

        /// <summary>
        /// The selected rows of the selected device.
        /// </summary>
        public IList<EntryCodeModel> SelectedItems => SelectedDeviceViewModel?.SelectedItems ?? [];

        public override Task LoadAsync()
        {
            foreach (var model in FullBaseList)
            {
                model.PropertyChanged += DeviceOnPropertyChanged;
            }

            return base.LoadAsync();
        }

        /// <summary>
        /// The first device is shown until another is selected.
        /// </summary>
        protected override void OnFullCollectionChanged() => SelectedDevice ??= FullBaseList.FirstOrDefault();

        private void DeviceOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DeviceEntryCodeModel.IsChecked))
            {
                IsAnyDeviceChecked = FullBaseList.Any(x => x.IsChecked);
            }
        }

        partial void OnIsAllCheckedChanged(bool value) => FullBaseList.ForEach(x => x.IsChecked = value);

        partial void OnSelectedDeviceChanged(DeviceEntryCodeModel? value)
        {
            if (value != null && !_deviceViewModels.ContainsKey(value))
            {
                var viewModel = Ioc.Default.GetRequiredService<EntryCodeDatabaseViewModel>();
                viewModel.InitializeDevice(value);
                _deviceViewModels[value] = viewModel;
            }

            SelectedDeviceViewModel = value == null ? null : _deviceViewModels[value];
            NotifyCommandAvailability();
        }

        private void NotifyCommandAvailability()
        {
            ImportEntryCodesCommand.NotifyCanExecuteChanged();
            ExportEntryCodesCommand.NotifyCanExecuteChanged();
        }

        private bool CanImportEntryCodes() => FullBaseList.Count > 0;

        private bool CanExportTemplate() => true;

        private bool CanExportEntryCodes() => SelectedDevice != null;

        #region Relay Commands

        /// <summary>
        /// Imports entry codes from a CSV file into every device.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanImportEntryCodes))]
        public async Task ImportEntryCodes()
        {
            // Open file dialog to import entry codes. A cancelled dialog leaves the lists
            // unchanged.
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

            // Every model in the full list takes the codes and is marked unsaved, not just the
            // selected device.
            foreach (var model in FullBaseList)
            {
                var notImported = model.Import(records.GetOrEmpty());
                if (notImported > 0)
                {
                    NotifyWarning("Import Entry Codes", $"{model.DeviceModel.DisplayName}: {notImported} entry codes found no empty entry code and were not imported.");
                }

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
            // Open file dialog to choose the export file.
            try
            {
                await _entryCodeCsvService.ExportTemplateAsync("Entry Codes Template.csv", true);
            }
            catch (Exception ex)
            {
                NotifyError("Export Template", ex.Message);
            }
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

            // The checked devices other than the one shown take the selected rows, each into
            // their next empty entry code.
            var codes = SelectedItems.Select(x => x.ToModel()).ToList();
            foreach (var model in FullBaseList.Where(x => x.IsChecked && x != SelectedDevice))
            {
                var notAdded = model.Import(codes);
                if (notAdded > 0)
                {
                    NotifyWarning("Add Entry Codes", $"{model.DeviceModel.DisplayName}: {notAdded} entry codes found no empty entry code.");
                }

                model.HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Export entry codes to a CSV file.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportEntryCodes))]
        public async Task ExportEntryCodes()
        {
            if (SelectedDevice == null)
            {
                return;
            }

            // Only checked rows of SelectedDevice are exported; if none are checked, an empty list
            // is still passed on.
            IList<EntryCodeModel> items = SelectedDevice.EntryCodes
                .Where(i => i.IsChecked)
                .ToList();

            // Open file dialog to choose the export file.
            try
            {
                await _entryCodeCsvService.ExportRecordsAsync(SelectedDevice.DeviceModel.DisplayName + " - Entry Codes.csv",
                    items.Select(x => x.ToModel()).ToList(), true);
            }
            catch (Exception ex)
            {
                NotifyError("Export Entry Codes", ex.Message);
            }
        }

        /// <summary>
        /// Writes the changed entry codes of every device to it.
        /// </summary>
        [RelayCommand]
        public async Task WriteEntryCodes()
        {
            var devices = FullBaseList.ToList();
            try
            {
                WriteProgress = await _entryCodeService.UpdateDevicesEntryCodes(devices);
                await ProgressBarService.WhenAllAsync(WriteProgress, CancellationToken.None);
            }
            catch (Exception ex)
            {
                NotifyError("Write Entry Codes", ex.Message);
                return;
            }

            // Once every write went through, the devices hold their codes as they stand; a failed
            // device has been reported by the service and keeps its edits for another write.
            if (!WriteProgress.IsComplete)
            {
                return;
            }

            devices.ForEach(device =>
            {
                device.EntryCodes.ForEach(x => x.AcceptChanges());
                device.HasUnsavedChanges = false;
            });
            NotifySuccess("Write Entry Codes", "The entry codes were written to the devices.");
        }
        #endregion
    }
}
