/*
 * Describes a device parameter that triggers an action instead of holding a value, with the same
 * grouping, display, option and version data as any IAppParameter. The constructor fills the
 * naming and grouping fields; option objects, visibility, product codes and versions are set
 * afterwards through the setters.
 */
namespace RenneZa.Device.Common;

public class ActionParameter : IAppParameter
{
    public string Name { get; set; }
    public string Group { get; set;}
    public  string? GroupDisplayName { get; set; }

    public Dictionary<byte, string>? GroupDisplayNameOverrides { get; set; }
    public string? GroupDescription { get; set; }
    public string? GroupCategory { get; set; }
    public int? GroupPriority { get; set; }

    public string DisplayName { get; set; }
    public string Description { get; set; }

    public List<string>? ListenOnChanged { get; set; }
    public int? Priority { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so WritableParameter entries can be added right
    /// after construction.
    /// </summary>
    public List<WritableParameter> Parameters { get; set; } = new List<WritableParameter>();

    /// <summary>
    /// A null displayName falls back to name and a null description becomes an empty string, so
    /// both are non-null after construction.
    /// </summary>
    public ActionParameter(string name, string group, string? groupDisplayName, string? groupDescription, string? groupCategory, int? groupPriority, string? displayName, string? description,List<string>? listenOnChanged, int? priority)
    {
        Name = name;
        Group = group;
        GroupDisplayName = groupDisplayName;
        GroupDescription = groupDescription;
        GroupCategory = groupCategory;
        GroupPriority = groupPriority;
        DisplayName = displayName ?? name;
        Description = description ?? string.Empty;
        ListenOnChanged = listenOnChanged;
        Priority = priority;
    }

    /// <summary>
    /// Built from the current Group and Name on every read, e.g. Group "Door" and Name "Reset" give
    /// "Door.Reset".
    /// </summary>
    public string FullyQualifiedName { get { return $"{Group}.{Name}"; }}

    /// <summary>
    /// Always true. As a public class member it also answers IsAction when this object is reached
    /// through IAppParameter, whose default returns false.
    /// </summary>
    public bool IsAction { get {return true; } }

    public CustomOption? CustomOption { get; set; }

    public EnumerableOptions? EnumOption { get; set; }

    public BinaryOptions? BinOption { get; set; }

    public IntOption? IntOption { get; set; }

    public StaticOption? StaticOption { get; set; }

    public RegexOption? RegexOption { get; set; }

    public string? NotifyOnChanged { get; set; }

    public bool IsHidden { get; set; }

    /// <summary>
    /// Product Codes that work with this parameter
    /// </summary>
    public List<byte>? ProductCodes { get; set; }

    public FirmwareVersion? FirmwareVersion { get; set; }

    public MiddlewareVersion? MiddlewareVersion { get; set; } 
}
