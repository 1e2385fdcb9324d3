/*
 * Edits the phone book of one device: LoadAsync puts the device model's phone entries into the
 * base list and listens to each entry's changes, so a speed dial already in use is caught as it is
 * typed. Commands clear or revert the selected rows, and export or import CSV files. The CSV
 * format depends on whether the phone number service reports custom dial code support: one format
 * carries dial codes, the other carries row indices. Other devices can be made targets, and the
 * book is copied into them row by row. DeviceModel must be set before LoadAsync or any command
 * runs, since nearly every member reads it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Collections;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels
{
    public partial class PhoneNumberDatabaseViewModel : BaseListViewModel<PhoneEntryModel>
    {
        /// <summary>
        /// The device whose phone book is shown; a change also notifies SupportsCustomDialCodes,
        /// which is computed from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SupportsCustomDialCodes))]
        private DevicePhoneEntryModel _deviceModel = default!;

        [ObservableProperty]
        private bool _isMultipleDevices;

        /// <summary>
        /// The devices this phone book can be copied to (the other devices of the list).
        /// </summary>
        public AvaloniaList<DevicePhoneEntryModel> AvailableTargetDevices { get; } = new();

        /// <summary>
        /// The devices that have taken this phone book.
        /// </summary>
        public AvaloniaList<DevicePhoneEntryModel> TargetDevices { get; } = new();

        /// <summary>
        /// Read by the add and remove target commands to know which device they act on.
        /// </summary>
        [ObservableProperty]
        private DevicePhoneEntryModel? _selectedTargetDevice;

        private readonly IPhoneNumberService _phoneNumberService;

        private readonly IPhoneNumberWithoutDialCodeCsvService _phoneNumberWithoutDialCodeCsvService;

        private readonly IPhoneNumberCsvService _phoneNumberCsvService;

        private readonly IMk64CommunicationService _deviceCommunicationService;

        public PhoneNumberDatabaseViewModel(
            IPhoneNumberService phoneNumberService,
            IPhoneNumberWithoutDialCodeCsvService phoneNumberWithoutDialCodeCsvService,
            IPhoneNumberCsvService phoneNumberCsvService,
            IMk64CommunicationService deviceCommunicationService)
        {
            this._phoneNumberService = phoneNumberService;
            this._phoneNumberWithoutDialCodeCsvService = phoneNumberWithoutDialCodeCsvService;
            this._phoneNumberCsvService = phoneNumberCsvService;
            this._deviceCommunicationService = deviceCommunicationService;
        }

        /// <summary>
        /// The null check lets bindings read this before DeviceModel is assigned, since the field
        /// starts as default!.
        /// </summary>
        public bool SupportsCustomDialCodes => this.DeviceModel != null && this._phoneNumberService.SupportsCustomDialCodes(this.DeviceModel);

        public override Task LoadAsync()
        {
            // The list is filled before the base load runs, so whatever that load does sees the
            // device's entries.
            this.FullBaseList.AddRange(this.DeviceModel.PhoneEntries);

            foreach (var item in this.FullBaseList)
            {
                // Every loaded entry gets the handler, so a speed dial edited in any row is
                // checked against all the others.
                item.PropertyChanged += this.PhoneEntryModelOnPropertyChanged;
            }

            return base.LoadAsync();
        }

        /// <summary>
        /// Event handlers must return void, so this is async void; an exception escaping it could
        /// not be awaited by the caller, hence the catch around the whole body.
        /// </summary>
        private async void PhoneEntryModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                switch (e.PropertyName)
                {
                    case nameof(PhoneEntryModel.SpeedDial):
                        {
                            if (sender is PhoneEntryModel phoneEntryModel)
                            {
                                // An empty speed dial never conflicts. The assignments of
                                // string.Empty further down re-enter this handler for the cleared
                                // entry, and this exit ends that pass at once.
                                if (string.IsNullOrEmpty(phoneEntryModel.SpeedDial))
                                {
                                    break;
                                }

                                // Only the first other entry with the same code is resolved. For
                                // example, typing "12" into index 5 while index 2 already holds
                                // "12" names index 2 in the prompt.
                                var matching = this.FullBaseList.FirstOrDefault(x => x != phoneEntryModel && phoneEntryModel.SpeedDial == x.SpeedDial);
                                if (matching == null)
                                {
                                    break;
                                }

                                var messageBoxWindow =
                                    MessageBoxManager.GetMessageBoxStandard(new MessageBoxStandardParams
                                    {
                                        ContentTitle = "In Use",
                                        ContentMessage =
                                            "Speed Dial already used (index " + matching.Index + ") \n\n Use \"" + matching.SpeedDial + "\" here instead?",
                                        WindowIcon = this.VikingLogo,
                                        ButtonDefinitions = ButtonEnum.YesNo,
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    });

                                // Any answer but Yes, including closing the dialog, discards the
                                // new value on the edited entry. Yes moves the code here and
                                // clears the entry that held it.
                                if (await messageBoxWindow.ShowWindowDialogAsync(WindowHelper.GetActiveWindow()) != ButtonResult.Yes)
                                {
                                    phoneEntryModel.SpeedDial = string.Empty;
                                    break;
                                }

                                matching.SpeedDial = string.Empty;
                            }
                        }
                        break;
                }
            }
            catch (Exception exception)
            {
                // Failures, including the dialog itself, are reported through the base error
                // notice rather than thrown.
                base.NotifyError("Data Validation", exception.Message);
            }
        }

        public ICommand ClearRowsCommand => this.CreateCommand(this.ClearRows, "ClearRowsCommand");

        private void ClearRows()
        {
            // Only rows that are both selected and in the current filtered view are affected; no
            // selection does nothing.
            var items = this.SelectedFilteredBaseList.ToList();
            if (items.Count == 0)
            {
                return;
            }

            items.ForEach(x => x.Clear());
        }

        public ICommand RevertChangesCommand => this.CreateCommand(this.RevertChanges, "RevertChangesCommand");

        private void RevertChanges()
        {
            var items = this.SelectedFilteredBaseList.ToList();
            if (items.Count == 0)
            {
                return;
            }

            // Each selected row takes back the values of its model, undoing its edits; unselected
            // rows keep theirs.
            items.ForEach(x => x.CopyFromModel());
        }

        public ICommand ExportTemplateCommand => this.CreateCommand(this.ExportTemplate, "ExportTemplateCommand");

        private async Task ExportTemplate()
        {
            var filename = this.DeviceModel.DeviceModel.DisplayName + " - Phone Numbers Template.csv";
            // Devices with dial codes get a blank template, since their rows are filled in order
            // on import.
            if (this._phoneNumberService.SupportsCustomDialCodes(this.DeviceModel))
            {
                await this._phoneNumberCsvService.ExportTemplateAsync(filename, true);
            }
            else
            {
                // Index-only devices get one template row per index the device reports, because
                // their import matches rows by index. The cast assumes the device object is an
                // MK64Device; any other type makes it throw.
                var indices = this._deviceCommunicationService.GetPhoneIndices((MK64Device)this.DeviceModel.DeviceModel!.Device!);

                await this._phoneNumberWithoutDialCodeCsvService.ExportRecordsAsync(filename,
                    indices.Select(x => new PhoneEntryWithoutDialCodeDto
                    {
                        Index = x,
                    }).ToList(), true);
            }
        }

        public ICommand ExportPhoneNumberCommand => this.CreateCommand(this.ExportPhoneNumbers, "ExportPhoneNumberCommand");

        private async Task ExportPhoneNumbers()
        {
            var filename = this.DeviceModel.DeviceModel.DisplayName + " - Phone Numbers.csv";
            // Empty rows are left out, so the file holds only entries in use.
            var phoneEntries = this.FullBaseList.Where(x => !x.IsEmptyRow).ToList();

            if (this._phoneNumberService.SupportsCustomDialCodes(this.DeviceModel))
            {
                // This format carries the speed dial as the dial code and no index. The other
                // format carries the index and no speed dial, so each format re-imports in the way
                // its import branch expects.
                await this._phoneNumberCsvService.ExportRecordsAsync(filename, phoneEntries.Select(x => new PhoneEntryDto
                {
                    DialCode = x.SpeedDial,
                    PrimaryPhoneNumber = x.PrimaryPhoneNumber,
                    RolloverPhoneNumber = x.RollOverPhoneNumber,
                    TenantName = x.TenantName,
                }).ToList(), true);
            }
            else
            {
                await this._phoneNumberWithoutDialCodeCsvService.ExportRecordsAsync(filename, phoneEntries.Select(x => new PhoneEntryWithoutDialCodeDto
                {
                    Index = x.Index,
                    PrimaryPhoneNumber = x.PrimaryPhoneNumber,
                    RolloverPhoneNumber = x.RollOverPhoneNumber,
                    TenantName = x.TenantName,
                }).ToList(), true);
            }
        }

        public ICommand ImportPhoneNumbersCommand => this.CreateCommand(this.ImportPhoneNumbers, "ImportPhoneNumbersCommand");

        private async Task ImportPhoneNumbers()
        {
            if (this._phoneNumberService.SupportsCustomDialCodes(this.DeviceModel))
            {
                var imports = await this._phoneNumberCsvService.GetRecordsAsync();
                // The overwrite-or-append prompt runs after the file is read but before empty rows
                // are counted, so choosing Yes lets the capacity check see the whole list as free;
                // the rows are cleared only once the import goes ahead.
                var overwrite = await this.CheckExistingRecordCount();
                if (overwrite == null)
                {
                    return;
                }

                // Records for which IsEmpty is true are dropped before counting.
                var imported = imports.Where(x => !x.IsEmpty()).ToList();
                // With no usable records the import stops silently, even after the overwrite
                // prompt was answered.
                if (imported.Count == 0 || !await this.ConfirmTrimmedImport(imported.Cast<object>().ToList(), overwrite.Value))
                {
                    return;
                }

                if (overwrite.Value)
                {
                    // Rows are cleared only after both prompts pass, so cancelling at the trim
                    // prompt leaves them untouched.
                    this.FullBaseList.ForEach(x => x.Clear());
                }

                // The empty rows are taken as a list before Import fills them, and Zip stops at
                // the shorter side. For example, 10 empty rows and 14 records confirmed for
                // trimming: the first 10 records go into the empty rows in list order and the last
                // 4 are dropped.
                this.FullBaseList.Where(x => x.IsEmptyRow).ToList().Zip(imported).ForEach(tuple =>
                {
                    tuple.First.Import(tuple.Second);
                });
            }
            else
            {
                var imports = await this._phoneNumberWithoutDialCodeCsvService.GetRecordsAsync();
                // Records are matched to rows by Index, with no overwrite or capacity prompt. A
                // record whose index matches no row is ignored, and a row with no record keeps its
                // values. If the file repeats an index, each record is imported into that row in
                // turn, so the last one in the file wins.
                this.FullBaseList.ToList().Join(
                    imports,
                    c => c.Index,
                    c => c.Index,
                    (first, second) =>
                    {
                        return new { phoneEntry = first, import = second };
                    })
                    .ForEach(tuple =>
                    {
                        tuple.phoneEntry.Import(tuple.import);
                    });
            }
        }

        public ICommand AddTargetDeviceCommand => this.CreateCommand(this.AddTargetDevice, "AddTargetDeviceCommand");

        /// <summary>
        /// The chosen device becomes a target of this phone book: its entries take this book's,
        /// row by row (a device with fewer rows takes as many as it has), to be written with it.
        /// </summary>
        private void AddTargetDevice()
        {
            var target = this.SelectedTargetDevice;
            // No device selected, this book's own device, or a device already a target: nothing
            // happens.
            if (target == null || target == this.DeviceModel || this.TargetDevices.Contains(target))
            {
                return;
            }

            this.TargetDevices.Add(target);
            // Every row pair is imported, including rows that are empty here. For example, a
            // 20-row book into a 16-row device fills all 16 target rows from the first 16 here;
            // the values are those of this moment.
            target.PhoneEntries.Zip(this.DeviceModel.PhoneEntries).ForEach(tuple => tuple.First.Import(new PhoneEntryDto
            {
                DialCode = tuple.Second.SpeedDial,
                PrimaryPhoneNumber = tuple.Second.PrimaryPhoneNumber,
                RolloverPhoneNumber = tuple.Second.RollOverPhoneNumber,
                TenantName = tuple.Second.TenantName,
            }));
        }

        public ICommand RemoveTargetDeviceCommand => this.CreateCommand(this.RemoveTargetDevice, "RemoveTargetDeviceCommand");

        /// <summary>
        /// The chosen device is no longer a target; its own entries come back as read.
        /// </summary>
        private void RemoveTargetDevice()
        {
            var target = this.SelectedTargetDevice;
            // Remove returns false for a device that is not a target, so such a device's entries
            // are not touched.
            if (target == null || !this.TargetDevices.Remove(target))
            {
                return;
            }

            target.PhoneEntries.ForEach(x => x.CopyFromModel());
        }

        public ICommand AddPhoneNumberCommand => this.CreateCommand(this.AddPhoneNumber, "AddPhoneNumberCommand");

        /// <summary>
        /// A new entry from the add dialog goes into the first empty row.
        /// </summary>
        private async Task AddPhoneNumber()
        {
            // The row is chosen before the dialog opens; a full device gets a warning and no
            // dialog.
            var emptyRow = this.FullBaseList.FirstOrDefault(x => x.IsEmptyRow);
            if (emptyRow == null)
            {
                base.NotifyWarning("Add Phone Number", "There is no empty phone entry left on this device.");
                return;
            }

            AddPhoneNumberViewModel? added = null;
            // The callback sets up the dialog's view model before it is shown and keeps it, so its
            // result can be read after the dialog closes.
            await Ioc.Default.GetRequiredService<AddPhoneNumberWindow>().ShowWithActiveWindow<AddPhoneNumberViewModel>(vm =>
            {
                vm.HasDialCodes = this.SupportsCustomDialCodes;
                // The dialog gets the set of non-empty speed dials already used in this book.
                vm.DialCodesInUse = this.FullBaseList.Select(x => x.SpeedDial).Where(x => !string.IsNullOrEmpty(x)).ToHashSet();
                added = vm;
            });

            // Only a completed dialog fills the row; cancelling leaves it empty.
            if (added is { IsCompleted: true })
            {
                emptyRow.Import(added.ToDto());
            }
        }

        private async Task<bool> ConfirmTrimmedImport(List<object> objects, bool overwrite)
        {
            // Returns true without prompting when the empty rows (all rows, when they are to be
            // overwritten) can hold every record, counting from 0 up to an exact fit.
            var freeRows = overwrite ? this.FullBaseList.Count : this.FullBaseList.Count(x => x.IsEmptyRow);
            if (freeRows >= objects.Count)
            {
                return true;
            }

            // Yes means the caller's Zip trims the records to the free rows; any other answer
            // cancels.
            return await MessageBoxManager.GetMessageBoxStandard("Import too large",
                $"Import contains {objects.Count} entries, but there are only {freeRows} empty slots.\n" +
                $"Would you like to trim the import?\n\nYes - Trim the import\nNo - Cancel the import", ButtonEnum.YesNo).ShowWindowDialogAsync(WindowHelper.GetActiveWindow()) == ButtonResult.Yes;
        }

        /// <summary>
        /// Whether the existing entries are to be overwritten (true) or appended to (false); null
        /// cancels the import.
        /// </summary>
        private async Task<bool?> CheckExistingRecordCount()
        {
            // With no entries in use there is nothing to overwrite, so the import appends without
            // asking.
            var itemCount = this.FullBaseList.Count(x => !x.IsEmptyRow);
            if (itemCount == 0)
            {
                return false;
            }

            switch (await MessageBoxManager.GetMessageBoxStandard("Existing Phone Entries",
                       $"This device already has {itemCount} existing phone entries.\n" +
                       $"Do you want to overwrite all existing entries with the imported data?\n\n" +
                       $"Yes - Overwrite all existing entries\n" +
                       $"No - Append to the existing entries\n" +
                       $"Cancel - Cancel the import", ButtonEnum.YesNoCancel).ShowWindowDialogAsync(WindowHelper.GetActiveWindow()))
            {
                case ButtonResult.Yes:
                    return true;
                case ButtonResult.No:
                    break;
                // Cancel, or closing the dialog, returns null and stops the import.
                default:
                    return null;
            }

            return false;
        }
    }
}
