/*
 * Models one firmware setting that is itself a single writable memory location and also carries
 * the display, grouping and option metadata of IAppParameter. Both constructors put the instance
 * into a one-item list that Parameters returns, giving it the same Parameters shape as
 * MultiFirmwareParameter, which holds several locations. The full constructor passes the memory
 * fields to WritableParameter and sets the remaining metadata here.
 */
using System.Collections.Generic;

namespace RenneZa.Device.Common;

public class FirmwareParameter : WritableParameter, IAppParameter
{
    private readonly List<WritableParameter> _firmwareParametersList;

    public FirmwareParameter()
    {
        // Without this the list would be null whenever the parameterless constructor is used.
        _firmwareParametersList = new List<WritableParameter>{this};
    }

    public FirmwareParameter(string name, string group, string groupDisplayName, string groupDescription,
        string groupCategory, int? groupPriority, string defaultValue, uint? address,
        int? memoryBlockSize, string asdCommand, string memoryType, string flagBitMask, string dataType,
        string displayName, string description, List<string> listenOnChanged,
        CustomOption customOption, EnumerableOptions enumOption, BinaryOptions binOption,
        IntOption intOption, RegexOption regexOption, StaticOption staticOption, string notifyOnChanged,
        bool? rebootRequired, int? priority, bool isHidden, List<byte> productCodes, FirmwareVersion firmwareVersion,
        MiddlewareVersion middlewareVersion) :
        base(defaultValue, address, memoryBlockSize,
            asdCommand, memoryType, flagBitMask, dataType, rebootRequired, priority, isHidden)
    {
        Name = name;
        Group = group;
        GroupDisplayName = groupDisplayName;
        GroupDescription = groupDescription;
        GroupCategory = groupCategory;
        GroupPriority = groupPriority;
        DisplayName = displayName;
        Description = description;
        ListenOnChanged = listenOnChanged;
        CustomOption = customOption;
        EnumOption = enumOption;
        BinOption = binOption;
        IntOption = intOption;
        RegexOption = regexOption;
        StaticOption = staticOption;
        NotifyOnChanged = notifyOnChanged;
        // Repeated here because this constructor chains to the base constructor, not to the
        // parameterless one.
        _firmwareParametersList = new List<WritableParameter>{this};
        ProductCodes = productCodes;
        // FirmwareVersion and MiddlewareVersion are inherited from WritableParameter, whose
        // constructor does not take them.
        FirmwareVersion = firmwareVersion;
        MiddlewareVersion = middlewareVersion;
    }

    public string Name { get; set; }
    public string Group { get; set; }
    public string GroupDisplayName { get; set; }
    /// <summary>
    /// Not set by either constructor, so it stays null until assigned.
    /// </summary>
    public Dictionary<byte, string> GroupDisplayNameOverrides { get; set; }
    public string GroupDescription { get; set; }
    public string GroupCategory { get; set; }
    public int? GroupPriority { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public List<string> ListenOnChanged { get; set; }
    public CustomOption CustomOption { get; set; }
    public EnumerableOptions EnumOption { get; set; }
    public BinaryOptions BinOption { get; set; }
    public IntOption IntOption { get; set; }
    public RegexOption RegexOption { get; set; }
    public StaticOption StaticOption { get; set; }
    public string NotifyOnChanged { get; set; }

    public List<WritableParameter> Parameters
    {
        get => _firmwareParametersList;
        // Assignments are discarded, so an object initializer cannot replace the self-list.
        set { }
    }

    /// <summary>
    /// Dot-joined, e.g. Group "Audio" and Name "Volume" give "Audio.Volume"; a null Group gives
    /// ".Volume".
    /// </summary>
    public string FullyQualifiedName => $"{Group}.{Name}";
    public List<byte> ProductCodes { get; set; }
}
