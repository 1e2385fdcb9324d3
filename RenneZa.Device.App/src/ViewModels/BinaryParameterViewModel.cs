/*
 * Shows a firmware parameter as a set of check boxes, one per flag bit, plus an extra "All" entry
 * that has no bit. When a box is ticked, OnOptionPropertyChanged builds a little-endian byte
 * buffer from the ticked bits and stores it in Value, as ASCII text or as an unsigned 32-bit
 * number depending on the parameter's data type. LoadValue does the reverse and sets each box from
 * Value; InitializeAsync and ImportValue call it after they assign Value. The shared
 * _isUpdatingOptions flag keeps boxes set by code from writing back into Value.
 */
using System.Collections.ObjectModel;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

public partial class BinaryParameterViewModel : SingleParameterViewModel
{
    [ObservableProperty]
    public partial ObservableCollection<BinaryParameterOption> Options { get; set; } = null!;

    /// <summary>
    /// The "All" entry, which the constructor puts first in Options; it has no FlagBitMask, and
    /// every bit calculation skips it.
    /// </summary>
    private readonly BinaryParameterOption _selectAllOption;
    /// <summary>
    /// True while code is setting options; OnOptionPropertyChanged returns at once during that
    /// time.
    /// </summary>
    private bool _isUpdatingOptions;

    /// <summary>
    /// Numbers the options in order from this view model's TabIndex, so the first entry gets
    /// TabIndex, the next TabIndex + 1, and so on.
    /// </summary>
    public override void OnTabChanged()
    {
        Options
            .GetOrEmpty()
            .Select((x, i) => (x, i))
            .ForEach(t => t.x.TabIndex = t.i + TabIndex);
    }

    /// <summary>
    /// The export is computed from the current check boxes, not from Value: ASCII parameters return
    /// the buffer decoded as ASCII, Binary parameters return the bits as a decimal number, and any
    /// other type falls back to Value's text.
    /// </summary>
    public override string ExportValue()
    {
        var buffer = CalculateByteArrayFromLocalOptions();

        switch (Parameter is FirmwareParameter wp ? wp.ParameterDataType : ParameterDataType.Unknown)
        {
            case ParameterDataType.Ascii:
                return System.Text.Encoding.ASCII.GetString(buffer);
            case ParameterDataType.Binary:
                // BitConverter.ToUInt32 reads four bytes, so a shorter buffer is zero-padded; e.g.
                // bits 0 and 9 give [0x01, 0x02], padded to [0x01, 0x02, 0, 0], which reads as 513
                // on a little-endian machine.
                if (buffer.Length < 4)
                {
                    var larger = new byte[4];
                    buffer.CopyTo(larger, 0);
                    buffer = larger;
                }
                return BitConverter.ToUInt32(buffer).ToString();
        }

        return Value?.ToString() ?? string.Empty;
    }

    private byte[] CalculateByteArrayFromLocalOptions()
    {
        // Only options that carry a flag bit count: the All entry and options without a
        // FlagBitMask are left out, and a null Options gives an empty list.
        var options = Options?
            .Where(x => x != _selectAllOption && x.BinaryOption.FlagBitMask != null).ToList()
            ?? [];
        
        // With no bit options the result is empty, which exports as an empty string for ASCII or
        // as 0 for Binary.
        if (options.Count == 0) return [];

        // Length in whole bytes for the highest flag bit, e.g. highest bit 9 gives 9 / 8 + 1 = 2
        // bytes.
        var buffer = new byte[options.Select(x => int.Parse(x.BinaryOption.FlagBitMask!)).Max() / 8 + 1];

        // IsAnyBitMask names an extra bit that is set whenever at least one option is ticked; it
        // is written only if it falls inside the buffer, whose size comes from the option bits
        // alone.
        var isAnyBitMask = Parameter.BinOption?.IsAnyBitMask;

        if (!string.IsNullOrEmpty(isAnyBitMask))
        {
            if (options.Any(x => x.IsEnabled))
            {
                var bit = int.Parse(isAnyBitMask);
                if (bit / 8 < buffer.Length)
                    buffer[bit / 8] |= (byte)((1 << (bit % 8)) & 0xFF);
            }
        }

        foreach (var option in options.Where(x => x.IsEnabled))
        {
            var bit = int.Parse(option.BinaryOption.FlagBitMask!);
            // Sets bit (bit % 8) of byte (bit / 8); e.g. flag 9 ORs 0x02 into byte 1.
            buffer[bit / 8] |= (byte)((1 << (bit % 8)) & 0xFF);
        }

        return buffer;
    }

    /// <summary>
    /// Empty input is ignored. Loaded is switched off while Value is assigned and LoadValue sets
    /// the boxes, and it is restored even if that throws; the notification and
    /// SyncIsCheckedWithValue then run once.
    /// </summary>
    public override void ImportValue(string value, bool validate = true)
    {
        if (string.IsNullOrEmpty(value)) return;

        var shouldLoadValue = Loaded;
        Loaded = false;
        try
        {
            Value = value;
            LoadValue();
        }
        finally
        {
            Loaded = shouldLoadValue;
        }
        OnPropertyChanged(nameof(Value));
        SyncIsCheckedWithValue();
    }

    public BinaryParameterViewModel(FirmwareParameter parameter) : base(parameter)
    {
        _selectAllOption = new BinaryParameterOption(parameter, new BinaryOption
        { DisplayName = "All", FlagBitMask = null });

        var options = new List<BinaryParameterOption>() { _selectAllOption };
        // If the parameter, its BinOption or its Options is missing, only the All entry is
        // created.
        var parameterOptions = parameter?.BinOption?.Options?
            .Select((x, i) => new BinaryParameterOption(parameter!, x)
            { TabIndex = TabIndex + i })
            ?? [];

        options = [.. options.Concat(parameterOptions)];
        foreach (var option in options)
            option.PropertyChanged += OnOptionPropertyChanged;

        Options = [.. options];
    }

    /// <summary>
    /// Responds only to IsEnabled changes that code under _isUpdatingOptions did not make. When All
    /// is toggled, its state is copied to every bit option, and those changes do not re-enter here
    /// because the flag is already set. The buffer is then rebuilt and stored in Value.
    /// </summary>
    private void OnOptionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BinaryParameterOption.IsEnabled))
            return;

        if (_isUpdatingOptions)
            return; // prevent recursion from syncing options and Value

        if (sender is not BinaryParameterOption option)
            return;

        _isUpdatingOptions = true;
        try
        {
            // If the "Select All" option is toggled, update all other options accordingly
            if (option == _selectAllOption)
            {
                foreach (var opt in Options)
                {
                    if (opt != _selectAllOption)
                        opt.IsEnabled = _selectAllOption.IsEnabled;
                }
            }
                
            var buffer = CalculateByteArrayFromLocalOptions();

            switch (Parameter is FirmwareParameter wp ? wp.ParameterDataType : ParameterDataType.Unknown)
            {
                case ParameterDataType.Ascii:
                    {
                        // ASCII values are padded with zero bytes to MemoryBlockSize; e.g. a
                        // 2-byte buffer in a 16-byte block becomes 16 characters, 14 of them NUL.
                        var fill = new byte[((FirmwareParameter)Parameter).MemoryBlockSize!.Value];
                        buffer.CopyTo(fill, 0);
                        // For the parameter named Paging.Groups, every even byte index below 64 is
                        // set to 52 after the bits are copied.
                        if (Parameter.Name == "Paging.Groups")
                        {
                            for (int i = 0; i < 64; i += 2)
                                fill[i] = 52;
                        }
                        Value = System.Text.Encoding.ASCII.GetString(fill);
                    }
                    break;
                case ParameterDataType.Binary:
                    // A buffer shorter than four bytes is zero-padded before it is read as a
                    // UInt32.
                    if (buffer.Length != 4)
                    {
                        var larger = new byte[4];
                        buffer.CopyTo(larger, 0);
                        buffer = larger;
                    }
                    Value = BitConverter.ToUInt32(buffer);
                    break;
                default:
                    // Only Ascii and Binary are supported; any other type, or a non-firmware
                    // parameter, throws while a check box is toggled.
                    throw new Exception("Unexpected state for binary view.");
            }

            // Value is announced only after the buffer has been written, and
            // SyncIsCheckedWithValue runs while _isUpdatingOptions is still set.
            OnPropertyChanged(nameof(Value));
            SyncIsCheckedWithValue();
        }
        finally
        {
            _isUpdatingOptions = false;
        }
    }

    /// <summary>
    /// Only the first entry of ValueTasks is awaited and used as Value; when ValueTasks is null,
    /// nothing runs, not even the base initialization.
    /// </summary>
    public override async Task InitializeAsync(List<BaseParameterViewModel> viewModels)
    {
        if (ValueTasks == null) return;
        this.Value = await ValueTasks[0];
        LoadValue();
        await base.InitializeAsync(viewModels);
    }

    /// <summary>
    /// Sets every bit option from Value and ticks All only when every bit option is ticked;
    /// _isUpdatingOptions keeps these changes from writing back into Value. Any data type other
    /// than ASCII or Binary leaves the boxes unchanged.
    /// </summary>
    private void LoadValue()
    {
        if (Value == null) return;

        _isUpdatingOptions = true;
        try
        {
            var parameter = Parameter as FirmwareParameter;
            switch (parameter == null ? ParameterDataType.Unknown : parameter.ParameterDataType)
            {
                case ParameterDataType.Ascii: 
                    {
                        // Each ASCII character holds one byte of flags; e.g. "A" (0x41) ticks bits
                        // 0 and 6.
                        var buffer = System.Text.Encoding.ASCII.GetBytes(Value?.ToString() ?? string.Empty);
                        var bitOptions = Options!
                            .Where(x => x != _selectAllOption).ToList();

                        foreach (var option in bitOptions)
                        {
                            var bit = int.Parse(option.BinaryOption.FlagBitMask!);
                            var byteIndex = bit / 8;
                            if (byteIndex >= buffer.Length)
                            {
                                // bit out of range
                                option.IsEnabled = false;
                                continue;
                            }
                            var mask = (byte)((1 << (bit % 8)) & 0xFF);
                            var current = buffer[byteIndex];
                            option.IsEnabled = (current & mask) == mask;
                        }

                        // With no bit options, All(...) returns true, so All ends up ticked.
                        _selectAllOption.IsEnabled = bitOptions.All(x => x.IsEnabled);
                        break;
                    }
                case ParameterDataType.Binary: {
                        // A value that does not parse as an int leaves val at 0, which unticks
                        // every option; e.g. "5" ticks bits 0 and 2.
                        int.TryParse(Value.ToString(), out var val);
                        
                        var bitOptions = Options!
                            .Where(x => x != _selectAllOption).ToList();

                        foreach (var option in bitOptions)
                        {
                            var mask = 1 << int.Parse(option.BinaryOption.FlagBitMask!);
                            option.IsEnabled = (val & mask) == mask;
                        }

                        _selectAllOption.IsEnabled = bitOptions.All(x => x.IsEnabled);
                        break;
                    }
            }
        }
        finally
        {
            _isUpdatingOptions = false;
        }
    }

}
