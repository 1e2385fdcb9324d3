/*
 * Defines what each device parameter exposes. This covers naming and grouping for display,
 * ordering priorities, option kinds describing its input, its WritableParameter list, and
 * product-code and version limits on where it applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenneZa.Device.Common;

public interface IAppParameter
{
    /// <summary>
    /// Name and Group together form FullyQualifiedName, which ActionParameter builds as
    /// "Group.Name".
    /// </summary>
    public string Name { get; set; }
    public string Group { get; set; }
    public string? GroupDisplayName { get; set; }
    /// <summary>
    /// Byte-keyed alternatives to GroupDisplayName; null when there are none.
    /// </summary>
    public Dictionary<byte, string>? GroupDisplayNameOverrides { get; set; }
    public string? GroupDescription {  get; set; }

    public string? GroupCategory { get; set; }

    /// <summary>
    /// Nullable like Priority, so a group or parameter may carry no ordering value at all.
    /// </summary>
    public int? GroupPriority { get; set; }

    public string DisplayName { get; set; }
    public string Description { get; set; }

    public List<string>? ListenOnChanged { get; set; }

    /// <summary>
    /// Represents a custom option input for a device parameter.
    /// </summary>
    public CustomOption? CustomOption { get; set; }

    /// <summary>
    /// Represents an option where the user selects a single value from a list of options.
    /// </summary>
    public EnumerableOptions? EnumOption { get; set; }

    /// <summary>
    /// Represents a binary option where the user toggles a custom string value.
    /// </summary>
    public BinaryOptions? BinOption { get; set; }

    /// <summary>
    /// Represents an integer input option where the user a ranges of numbers, either typing them in or through the slider.
    /// </summary>
    public IntOption? IntOption { get; set; }

    /// <summary>
    /// Represents a static string input option where the user types a static string into a text box. Useful
    /// for IP addresses, or other static values the user types in, once they're verified for correct format by the validation criteria.
    /// </summary>
    public StaticOption? StaticOption { get; set; }

    public RegexOption? RegexOption { get; set; }

    /// <summary>
    /// The string representation of what to notify the user if this parameter is changed. Useful for when user changes the protocol, 
    /// so the user doesn't forget to change the subpoll parameter as well, since they're codependent.
    /// </summary>
    public string? NotifyOnChanged { get; set; }

    /// <summary>
    /// A Display Priorty for how the parameter shows up within the GroupName.  The Lower the number, the higher the priority, and will show up at the top of the group list in the UI.
    /// </summary>
    public int? Priority { get; set; }

    /// <summary>.
    /// Array of WritableParameter, containing one of the above 5 interface instantiations, as an array, for the device to interpret. 
    /// </summary>
    public List<WritableParameter> Parameters { get; set; }

    /// <summary>
    /// Able to conditionally hide parameters based on context from the Device.
    /// </summary>
    public bool IsHidden { get; set; }

    /// <summary>
    /// Product Codes that work with this parameter
    /// </summary>
    public List<byte>? ProductCodes { get; set; }

    /// <summary>
    /// A string representing the lowest firmware version that this parameter is available on.
    /// </summary>
    public FirmwareVersion? FirmwareVersion { get; set; }

    /// <summary>
    /// A string representing the lowest middleware version that this parameter is available on.
    /// </summary>
    public MiddlewareVersion? MiddlewareVersion { get; set; }

    /// <summary>
    /// Specifies whether this parameter is an action or not.
    /// </summary>
    public bool IsAction { get => false; }

    /// <summary>
    /// Getter only and with no default body, so every implementer must supply it. IsAction, by
    /// contrast, has a default of false, which a class member such as ActionParameter.IsAction
    /// replaces.
    /// </summary>
    public string FullyQualifiedName { get; }

}
