/*
 * Describes one writable device location: its address, block size, command and raw type and mask
 * strings. Setting MemoryLocation also updates Address when the text has a 0x or 0b prefix.
 * BitMask, ParameterDataType and MemoryDataType reinterpret the raw strings each time they are
 * read.
 */
using System;

namespace RenneZa.Device.Common;

public class WritableParameter
{
    public WritableParameter()
    {
    }

    public WritableParameter(string defaultValue, uint? address, int? memoryBlockSize, string asdCommand,
        string memoryType, string flagBitMask, string dataType, bool? rebootRequired, int? priority, bool isHidden)
    {
        DefaultValue = defaultValue;
        Address = address;
        MemoryBlockSize = memoryBlockSize;
        ASDCommand = asdCommand;
        MemoryType = memoryType;
        FlagBitMask = flagBitMask;
        DataType = dataType;
        RebootRequired = rebootRequired;
        Priority = priority;
        IsHidden = isHidden;
    }

    public string DefaultValue { get; set; }

    private string _memoryLocation;

    public string MemoryLocation
    {
        get => _memoryLocation;
        set
        {
            // The text is kept even when it cannot be parsed; Address changes only on success, so
            // decimal "100" leaves Address as it was.
            _memoryLocation = value;
            if (value is null)
            {
                return;
            }

            var newAddress = NumberHelper.ConvertHexOrBinaryToInteger(value);
            if (newAddress is not null)
            {
                Address = newAddress;
            }
        }
    }

    public uint? Address { get; set; }

    public int? MemoryBlockSize { get; set; }
    public string ASDCommand { get; set; }
    public string ConfigKey { get; set; }
    public string MemoryType { get; set; }
    public string FlagBitMask { get; set; }
    public bool? RebootRequired { get; set; }
    public string DataType { get; set; }

    private int? _priority;
    /// <summary>
    /// A null backing value reads as 255.
    /// </summary>
    public int? Priority { get => _priority ?? 255; set => _priority = value; }

    public FirmwareVersion FirmwareVersion { get; set; }
    public MiddlewareVersion MiddlewareVersion { get; set; }

    public bool IsHidden { get; set; }

    /// <summary>
    /// "bin" in any case maps to Binary; other text is parsed ignoring case, and null or unmatched
    /// text gives Unknown.
    /// </summary>
    public ParameterDataType ParameterDataType =>
        DataType?.ToUpper() == "BIN" ? ParameterDataType.Binary
        : Enum.TryParse(DataType, true, out ParameterDataType parameterDataTypeEnum) ? parameterDataTypeEnum
        : ParameterDataType.Unknown;

    /// <summary>
    /// Same normalization as MemoryWrite: null becomes empty, hyphens and spaces are stripped, case
    /// is ignored, and no match gives Unknown.
    /// </summary>
    public MemoryDataType MemoryDataType =>
        Enum.TryParse((MemoryType ?? string.Empty).Replace("-", "").Replace(" ", ""), true,
            out MemoryDataType memoryDataType) ? memoryDataType : MemoryDataType.Unknown;

    /// <summary>
    /// A 0x or 0b prefix gives the mask itself ("0x0C" gives 12); plain integer text is a bit index
    /// turned into a one-bit mask ("3" gives 1 &lt;&lt; 3 = 8); anything else gives null.
    /// </summary>
    public uint? BitMask
    {
        get
        {
            if (FlagBitMask is null)
            {
                return null;
            }

            uint? hexBinResult = NumberHelper.ConvertHexOrBinaryToInteger(FlagBitMask);
            if (hexBinResult is not null)
            {
                return hexBinResult;
            }

            if (int.TryParse(FlagBitMask, out var intValue))
            {
                hexBinResult = (uint)(1 << intValue);
            }

            return hexBinResult;
        }
    }
}
