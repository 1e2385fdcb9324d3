/*
 * Drives the debug window for one connected device: EEPROM and RAM byte reads and writes, 64-byte
 * external flash blocks, PIC and unit reboots, nonce and raw IP commands, and CTS and debug mode
 * toggles. Every device call goes through the generic communication service using Device, which
 * throws unless the selected device is connected. Lines written with Log come back as
 * NewLogMessage and are listed, filtered to the selected device's MAC address. Reads, pastes and
 * writes all share the flash block in _flashBytes, and ShowFlashData renders it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows.Input;
using Avalonia.Collections;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using RenneZa.Core.App.Filtering;
using RenneZa.Core.App.Helpers;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The device debug window (Ctrl+Shift+V): EEPROM, RAM registers and external flash of one
/// connected device, its PIC and IP commands, and the log lines the devices write.
/// </summary>
public partial class DeviceDebugViewModel : FilterableListViewModel<LogModel>, IRecipient<NewLogMessage>
{
    /// <summary>
    /// The bytes an external flash read returns; Write Flash writes as many.
    /// </summary>
    private const int FlashBlockSize = 64;
    /// <summary>
    /// Bytes per displayed flash row, so a 64-byte block shows as 8 rows.
    /// </summary>
    private const int FlashRowSize = 8;

    private readonly IConnectedDeviceSession _connectedDeviceSession;
    private readonly IGenericDeviceCommunicationService _communication;
    private readonly ILogService _logService;
    private readonly IApplicationSettingsService _applicationSettingsService;
    /// <summary>
    /// Holds the CTS toggle's label, tooltip and checked state, and PrimaryAction is rebuilt from
    /// it.
    /// </summary>
    private readonly CTSMode _ctsMode = new() { Name = "CTS" };
    /// <summary>
    /// Starts as 64 zero bytes, so the flash view has rows before any read.
    /// </summary>
    private byte[] _flashBytes = new byte[FlashBlockSize];

    public DeviceDebugViewModel(IConnectedDeviceSession connectedDeviceSession,
        IGenericDeviceCommunicationService communication, IDebugService debugService, ILogService logService,
        IApplicationSettingsService applicationSettingsService)
    {
        _connectedDeviceSession = connectedDeviceSession;
        _communication = communication;
        _logService = logService;
        _applicationSettingsService = applicationSettingsService;
        Options = debugService;
        SourceFilter = AddFilter(nameof(LogModel.Source), ColumnFilterType.Text);
        MessageFilter = AddFilter(nameof(LogModel.Message), ColumnFilterType.Text);
    }

    public AvaloniaList<DeviceModel> Devices => _connectedDeviceSession.ConnectedDevices;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    private DeviceModel? _selectedDevice;

    /// <summary>
    /// The chosen device is logged in, so its memory can be read and written.
    /// </summary>
    public bool IsConnected => SelectedDevice is
    {
        // The device must also be a supported device, because Device casts to that type.
        Device: ISupportedDevice,
        DeviceStatus: DeviceStatus.Connected or DeviceStatus.AuthenticatedButNotAccessControlCode or DeviceStatus.AuthenticatedButInvalidDevice
    };

    /// <summary>
    /// Memory, nonce, IP and CTS commands reach the device only through this property. With no
    /// connected selection they throw with this message.
    /// </summary>
    private ISupportedDevice Device => IsConnected
        ? (ISupportedDevice)SelectedDevice!.Device
        : throw new InvalidOperationException("Choose a connected device first.");

    /// <summary>
    /// Read PIC (IsReadPic): whether connecting reads the unit's PIC data.
    /// </summary>
    public IDebugService Options { get; }

    /// <summary>
    /// Address and data choices, as hex text.
    /// </summary>
    public IReadOnlyList<string> ByteValues { get; } = Enumerable.Range(0, 256).Select(x => x.ToString("X2")).ToList();
    /// <summary>
    /// Register pages 00 to 0F form the high byte of a RAM address. Flash pages 00 to FF form the
    /// top byte of a 24-bit flash address.
    /// </summary>
    public IReadOnlyList<string> RegisterPages { get; } = Enumerable.Range(0, 16).Select(x => x.ToString("X2")).ToList();
    public IReadOnlyList<string> FlashPages { get; } = Enumerable.Range(0, 256).Select(x => x.ToString("X2")).ToList();

    [ObservableProperty] private string _selectedEepromAddress = "00";
    public ByteValueModel EepromValue { get; } = new();

    [ObservableProperty] private string _selectedRegisterPage = "00";
    [ObservableProperty] private string _selectedRegisterAddress = "00";
    public ByteValueModel RegisterValue { get; } = new();

    [ObservableProperty] private string _selectedFlashPage = "00";
    [ObservableProperty] private string _selectedFlashAddressHigh = "00";
    [ObservableProperty] private string _selectedFlashAddressLow = "00";
    [ObservableProperty] private bool _isFlashHex = true;

    /// <summary>
    /// The flash block last read or pasted, 8 bytes a row, as hex or as text.
    /// </summary>
    public ObservableCollection<string> FlashData { get; } = new();

    /// <summary>
    /// The raw ASD command Send IP Command sends, e.g. "ID" or "XX=value".
    /// </summary>
    [ObservableProperty] private string? _ipCommand;

    [ObservableProperty] private bool _toggleLogAutoScroll = true;

    public ColumnFilterModel SourceFilter { get; }
    public ColumnFilterModel MessageFilter { get; }

    /// <summary>
    /// The log rows of the chosen device (of every device while none is chosen).
    /// </summary>
    public AvaloniaList<LogModel> Logs => FilteredBaseList;

    public override async Task LoadAsync()
    {
        // Only log lines tied to a device are loaded, the same rule Receive applies.
        ReplaceBaseList(new(_logService.GetCachedLogs().Where(x => x.Device != null)));
        // A reload keeps the current selection. Otherwise it picks the first supported device, or
        // none.
        SelectedDevice ??= Devices.FirstOrDefault(x => x.Device is ISupportedDevice);
        ShowFlashData();
        await base.LoadAsync();
    }

    /// <summary>
    /// Rows are matched to the selection by MAC address. With no selection, every device row
    /// passes.
    /// </summary>
    protected override bool FilterItem(LogModel item) =>
        (SelectedDevice == null || item.Device?.MACAddress == SelectedDevice.Device.MACAddress) && base.FilterItem(item);

    /// <summary>
    /// Moves the property-change subscription to the new device so IsConnected follows its status.
    /// It then refilters the log for that device and refreshes the CTS button.
    /// </summary>
    partial void OnSelectedDeviceChanged(DeviceModel? oldValue, DeviceModel? newValue)
    {
        if (oldValue != null)
            oldValue.PropertyChanged -= SelectedDeviceOnPropertyChanged;
        if (newValue != null)
            newValue.PropertyChanged += SelectedDeviceOnPropertyChanged;
        ResetFilteredBaseList();
        OnPropertyChanged(nameof(PrimaryAction));
    }

    private void SelectedDeviceOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DeviceModel.DeviceStatus) or nameof(DeviceModel.Device))
            OnPropertyChanged(nameof(IsConnected));
    }

    public void Receive(NewLogMessage message)
    {
        if (message.Value.Device == null)
            return;
        Dispatcher.UIThread.Post(() =>
        {
            FullBaseList.Add(message.Value);
            // A scroll request is sent only while auto-scroll is on and the new row passes the
            // current filter.
            if (ToggleLogAutoScroll && FilterItem(message.Value))
                StrongReferenceMessenger.Default.Send(new DebugScrollMessage(message.Value, ToggleLogAutoScroll));
        });
    }

    /// <summary>
    /// Writes a line to the device log, which this window shows.
    /// </summary>
    private void Log(string message) => Logger.WriteDeviceLog(LogLevel.Info, message, Device);

    #region PIC and IP commands

    /// <summary>
    /// Uses SelectedDevice directly, not Device, so this command skips the connected check.
    /// </summary>
    public ICommand ResetPicCommand => CreateCommand(() => _communication.RebootPIC(SelectedDevice!));

    public ICommand RebootUnitCommand => CreateCommand(async () =>
    {
        var device = SelectedDevice!;
        // The reconnect-after-reboot flag follows the application setting, and the status the
        // reboot returns is stored on the model.
        device.ConnectAfterReboot = (await _applicationSettingsService.GetApplicationSettings()).IsReconnectOnRebootEnabled;
        device.DeviceStatus = await _communication.RebootDevice(device);
    });

    public ICommand InitFlashCommand => CreateCommand(async () =>
        Log($"Init flash: {await _communication.InitializeFlash(Device)}"));

    public ICommand GetNonceCommand => CreateCommand(async () =>
        Log($"Nonce: {await _communication.GetNonce(Device):X2}"));

    public ICommand SendIpCommandCommand => CreateCommand(async () =>
    {
        if (string.IsNullOrWhiteSpace(IpCommand))
            return;
        // The command is sent trimmed, and the reply is logged next to the text as typed.
        Log($"{IpCommand} -> {await _communication.SendCommand(Device, IpCommand.Trim())}");
    });

    /// <summary>
    /// The label and tooltip of one of the window's two free buttons.
    /// </summary>
    public record DebugAction(string Label, string Description);

    /// <summary>
    /// Switches the unit's CTS signalling (high speed link to the PIC) on or off.
    /// </summary>
    public DebugAction PrimaryAction => new(_ctsMode.DisplayName, _ctsMode.ToolTip);

    public ICommand PrimaryActionCommand => CreateCommand(async () =>
    {
        // Reads the state, writes its opposite, then reads again. The checkbox therefore shows
        // what the unit reports, not what was requested.
        var isEnabled = await _communication.IsCTSModeEnabled(Device);
        await _communication.SetCTSMode(Device, !isEnabled);
        _ctsMode.IsChecked = await _communication.IsCTSModeEnabled(Device);
        OnPropertyChanged(nameof(PrimaryAction));
    });

    /// <summary>
    /// Debug mode: connecting skips the product check and discovery logs what it finds.
    /// </summary>
    public DebugAction SecondaryAction => Options.IsDebugModeEnabled
        ? new("Debug:On", "Leave debug mode")
        : new("Debug:Off", "Enter debug mode: connect to products this program does not know");

    /// <summary>
    /// Flips debug mode, then refreshes the button, whose text is recomputed from Options on every
    /// read.
    /// </summary>
    public ICommand SecondaryActionCommand => CreateCommand(() =>
    {
        if (Options.IsDebugModeEnabled)
            Options.DisableDebugMode();
        else
            Options.EnableDebugMode();
        OnPropertyChanged(nameof(SecondaryAction));
    });

    #endregion

    #region Memory

    /// <summary>
    /// Describes a memory read: the memory type, the start address and the number of bytes, which
    /// defaults to one.
    /// </summary>
    private static WritableParameter Memory(string memoryType, uint address, int size = 1) =>
        new() { MemoryType = memoryType, Address = address, MemoryBlockSize = size };

    private uint EepromAddress => Convert.ToByte(SelectedEepromAddress, 16);
    /// <summary>
    /// RAM address = page &lt;&lt; 8 | address. For example, page 01 and address 2A give 0x012A.
    /// </summary>
    private uint RegisterAddress => (uint)(Convert.ToByte(SelectedRegisterPage, 16) << 8 | Convert.ToByte(SelectedRegisterAddress, 16));
    /// <summary>
    /// Flash address = page &lt;&lt; 16 | high &lt;&lt; 8 | low. For example, 03, 10 and 00 give
    /// 0x031000. Convert.ToByte throws FormatException on text that is not hex.
    /// </summary>
    private uint FlashAddress => (uint)(Convert.ToByte(SelectedFlashPage, 16) << 16
                                        | Convert.ToByte(SelectedFlashAddressHigh, 16) << 8 | Convert.ToByte(SelectedFlashAddressLow, 16));

    public ICommand ReadEepromCommand => CreateCommand(async () =>
        EepromValue.SetValue((byte)await _communication.GetBinaryParameter(Device, Memory("EE", EepromAddress), forceRefresh: true)));

    public ICommand WriteEepromCommand => CreateCommand(() => WriteByte("EE", EepromAddress, EepromValue));

    public ICommand ReadRegisterCommand => CreateCommand(async () =>
        RegisterValue.SetValue((byte)await _communication.GetBinaryParameter(Device, Memory("RAM", RegisterAddress), forceRefresh: true)));

    public ICommand WriteRegisterCommand => CreateCommand(() => WriteByte("RAM", RegisterAddress, RegisterValue));

    /// <summary>
    /// Shared by EEPROM and RAM writes. Input that does not parse throws before anything is sent,
    /// and the status is logged with a four-digit hex address.
    /// </summary>
    private async Task WriteByte(string memoryType, uint address, ByteValueModel value)
    {
        if (value.Value is not { } data)
            throw new FormatException($"\"{value.Text}\" is not a byte.");
        var status = await _communication.WriteMemory(Device, new PICMemoryWrite { MemoryType = memoryType, Address = address, Value = [data] });
        Log($"{memoryType} {address:X4} = {data:X2}: {status}");
    }

    public ICommand ReadFlashCommand => CreateCommand(async () =>
    {
        // The returned array replaces the whole block at whatever length it has, and the view is
        // redrawn.
        _flashBytes = await _communication.GetAsciiParameterAsByteArray(Device, Memory("FlashRAM", FlashAddress, FlashBlockSize),
            forceRefresh: true, excludeZero: false);
        ShowFlashData();
    });

    public ICommand WriteFlashCommand => CreateCommand(async () =>
    {
        // Writes the current block at its present length, starting at the selected flash address.
        // The log shows that length in brackets.
        var status = await _communication.WriteMemory(Device, new PICMemoryWrite { MemoryType = "FlashRAM", Address = FlashAddress, Value = _flashBytes });
        Log($"Flash {FlashAddress:X6} [{_flashBytes.Length}]: {status}");
    });

    partial void OnIsFlashHexChanged(bool value) => ShowFlashData();

    private void ShowFlashData()
    {
        FlashData.Clear();
        // Text mode shows printable ASCII from 0x20 to 0x7E and a dot for anything else. For
        // example, 48 69 00 shows as "Hi.".
        foreach (var row in _flashBytes.Chunk(FlashRowSize))
            FlashData.Add(IsFlashHex
                ? string.Join(" ", row.Select(x => x.ToString("X2")))
                : new string(row.Select(x => x is >= 0x20 and < 0x7F ? (char)x : '.').ToArray()));
    }

    public ICommand CopyFlashDataCommand => CreateCommand(async () =>
        await TopLevelHelper.GetTopLevel().Clipboard!.SetTextAsync(string.Join(Environment.NewLine, FlashData)));

    /// <summary>
    /// Takes the block from the clipboard: hex bytes when Hex is on, else text. Missing bytes are
    /// zero, extra ones are dropped.
    /// </summary>
    public ICommand PasteFlashDataCommand => CreateCommand(async () =>
    {
        var text = await TopLevelHelper.GetTopLevel().Clipboard!.TryGetTextAsync() ?? string.Empty;
        // Hex mode splits on any whitespace and parses each token, so a token that is not hex or
        // is above FF throws. Text mode drops line breaks and encodes as ASCII, which turns
        // non-ASCII characters into '?'.
        var bytes = IsFlashHex
            ? text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToByte(x, 16)).ToArray()
            : Encoding.ASCII.GetBytes(text.ReplaceLineEndings(string.Empty));
        // A fresh zeroed buffer leaves the tail of a short paste zero. For example, 10 bytes
        // pasted leave 54 zeros.
        _flashBytes = new byte[FlashBlockSize];
        bytes.Take(FlashBlockSize).ToArray().CopyTo(_flashBytes, 0);
        ShowFlashData();
    });

    #endregion

    #region Log

    /// <summary>
    /// Clears the full list, including rows of devices other than the selected one.
    /// </summary>
    public ICommand ClearLogsCommand => CreateCommand(() => FullBaseList.Clear());

    /// <summary>
    /// Reuses the application log export for the rows currently shown.
    /// </summary>
    public ICommand ExportLogsCommand => CreateCommand(() => ApplicationLogViewModel.ExportAsync(FilteredBaseList, "device-log.txt"));

    #endregion
}
