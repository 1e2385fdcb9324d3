/*
 * Groups several writable memory locations under one application setting, with the same display,
 * grouping and option metadata as FirmwareParameter. It is not itself a WritableParameter, so it
 * keeps its own Priority, IsHidden and version fields. Its Parameters list is assigned from the
 * constructor and can be replaced through the setter.
 */
using System.Collections.Generic;

namespace RenneZa.Device.Common;

public class MultiFirmwareParameter : IAppParameter
{
    public MultiFirmwareParameter(string name, string group, string groupDisplayName, string groupDescription,
        string groupCategory, int? groupPriority, string displayName, string description,
        List<string> listenOnChanged, CustomOption customOption, EnumerableOptions enumOption,
        BinaryOptions binOption, IntOption intOption, RegexOption regexOption,
        StaticOption staticOption, string notifyOnChanged, int? priority, bool isHidden,
        List<WritableParameter>? parameters, List<byte> productCodes, FirmwareVersion firmwareVersion,
        MiddlewareVersion middlewareVersion)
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
        Priority = priority;
        // Stored as given; the constructor argument is nullable, so Parameters can be null and
        // readers must check before iterating.
        Parameters = parameters;
        IsHidden = isHidden;
        ProductCodes = productCodes;
        FirmwareVersion = firmwareVersion;
        MiddlewareVersion = middlewareVersion;
    }

    public string Name { get; set; }
    public string Group { get; set; }
    public string GroupDisplayName { get; set; }
    /// <summary>
    /// Not set by the constructor, so null until assigned.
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
    public List<WritableParameter> Parameters { get; set; }
    public FirmwareVersion FirmwareVersion { get; set; }
    public MiddlewareVersion MiddlewareVersion { get; set; }
    /// <summary>
    /// Same dot-joined form as FirmwareParameter, e.g. "Audio.Volume".
    /// </summary>
    public string FullyQualifiedName => $"{Group}.{Name}";
    /// <summary>
    /// A null backing value reads as 1, so the getter never yields null and assigning null restores
    /// the default; WritableParameter falls back to 255 instead.
    /// </summary>
    public int? Priority { get => _priority ?? 1; set => _priority = value; }
    public bool IsHidden { get; set; }
    public List<byte> ProductCodes { get; set; }

    /// <summary>
    /// Backing field for Priority; null means the default of 1 applies.
    /// </summary>
    private int? _priority;
}
