/*
 * Describes a memory write: the base carries the parameter name and memory type, ASDMemoryWrite
 * adds a command and text value, and PICMemoryWrite adds an address and raw bytes.
 */
using System;

namespace RenneZa.Device.Common;

public class ASDMemoryWrite : MemoryWrite
{
    public string ASDCommand { get; set; }
    public string ValueString { get; set; }
}

public class PICMemoryWrite : MemoryWrite
{
    public uint? Address { get; set; }
    public byte[] Value { get; set; }
}

public class MemoryWrite
{
    public string ParameterName { get; set; }
    public string MemoryType { get; set; }

    /// <summary>
    /// Null becomes empty, hyphens and spaces are stripped and case is ignored before parsing; no
    /// match gives Unknown.
    /// </summary>
    public MemoryDataType MemoryDataType =>
        Enum.TryParse((MemoryType ?? string.Empty).Replace("-", "").Replace(" ", ""), true,
            out MemoryDataType memoryDataType) ? memoryDataType : MemoryDataType.Unknown;
}
