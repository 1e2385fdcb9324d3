/*
 * Maps one parameter entry of the firmware parameter files to the program's parameter types.
 * ConvertToGenericParameter merges the entry with an optional template field by field. It then
 * builds an action, a parameter spread over several locations, or a single-location parameter, in
 * that order of precedence. Group fields are plain properties and always come from the entry
 * itself, never from the template.
 */
using Avalonia.Data;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

/// <summary>
/// A parameter as written in the firmware parameter files. One with a ParameterId takes every field
/// it leaves out from that template (Assets/TemplateParameters); the Optional fields tell a value
/// left out from one given as null.
/// </summary>
public class JsonParameter
{
    public string? ParameterId { get; set; }

    /// <summary>
    /// Name can still carry a null value, and a null passes through Pick and hits the no-name
    /// exception.
    /// </summary>
    public Optional<string> Name { get; set; }
    public Optional<string?> DisplayName { get; set; }
    public Optional<string?> Description { get; set; }
    public Optional<string?> DefaultValue { get; set; }
    public Optional<string?> MemoryLocation { get; set; }
    public Optional<int?> MemoryBlockSize { get; set; }
    public Optional<string?> ASDCommand { get; set; }
    public Optional<string?> MemoryType { get; set; }
    public Optional<string?> FlagBitMask { get; set; }
    public Optional<string?> DataType { get; set; }
    public Optional<bool?> RebootRequired { get; set; }
    public Optional<int?> Priority { get; set; }
    public Optional<bool> IsHidden { get; set; }
    public Optional<bool> IsAction { get; set; }
    public Optional<List<string>?> ListenOnChanged { get; set; }
    public Optional<string?> NotifyOnChanged { get; set; }
    public Optional<CustomOption?> CustomOption { get; set; }
    public Optional<EnumerableOptions?> EnumOption { get; set; }
    public Optional<BinaryOptions?> BinOption { get; set; }
    public Optional<IntOption?> IntOption { get; set; }
    public Optional<RegexOption?> RegexOption { get; set; }
    public Optional<StaticOption?> StaticOption { get; set; }
    public Optional<List<byte>?> ProductCodes { get; set; }
    public Optional<FirmwareVersion?> FirmwareVersion { get; set; }
    public Optional<MiddlewareVersion?> MiddlewareVersion { get; set; }
    /// <summary>
    /// Locations of a parameter spread over several places; one location is the parameter itself.
    /// </summary>
    public Optional<List<WritableParameter>?> Parameters { get; set; }

    /// <summary>
    /// The group defaults to an empty string when the file leaves it out.
    /// </summary>
    public string Group { get; set; } = string.Empty;
    public string? GroupDisplayName { get; set; }
    public Dictionary<byte, string>? GroupDisplayNameOverrides { get; set; }
    public string? GroupDescription { get; set; }
    public string? GroupCategory { get; set; }
    public int? GroupPriority { get; set; }

    /// <summary>
    /// The parameter the program works with: an action, one spread over several locations, or one
    /// at a single location.
    /// </summary>
    public IAppParameter ConvertToGenericParameter(JsonParameter? template)
    {
        // An own field that was given wins even when its value is null. Only a left-out field
        // falls back to the template, and a field absent from both gives default.
        T? Pick<T>(Func<JsonParameter, Optional<T>> field) =>
            field(this) is { HasValue: true } own ? own.Value
            : template is not null && field(template) is { HasValue: true } inherited ? inherited.Value
            : default;

        // Name is required after the merge. The error text shows ParameterId, which appears as
        // empty when it is null.
        var name = Pick(x => x.Name) ?? throw new InvalidOperationException($"Parameter {ParameterId} has no name");
        // With a template DisplayName of X, leaving DisplayName out gives X. Giving it as null
        // gives null here, and then the name is used.
        var displayName = Pick(x => x.DisplayName) ?? name;
        var description = Pick(x => x.Description) ?? string.Empty;

        // IsAction is false when neither the entry nor the template gives it. An action takes no
        // memory or option fields.
        if (Pick(x => x.IsAction))
        {
            return new ActionParameter(name, Group, GroupDisplayName, GroupDescription, GroupCategory, GroupPriority,
                displayName, description, Pick(x => x.ListenOnChanged), Pick(x => x.Priority))
            {
                GroupDisplayNameOverrides = GroupDisplayNameOverrides,
                IsHidden = Pick(x => x.IsHidden),
                ProductCodes = Pick(x => x.ProductCodes),
                FirmwareVersion = Pick(x => x.FirmwareVersion),
                MiddlewareVersion = Pick(x => x.MiddlewareVersion)
            };
        }

        // Only a list with at least one location picks this branch. A null or empty list falls
        // through to a single-location parameter.
        if (Pick(x => x.Parameters) is { Count: > 0 } locations)
        {
            return new MultiFirmwareParameter(name, Group, GroupDisplayName, GroupDescription, GroupCategory,
                GroupPriority, displayName, description, Pick(x => x.ListenOnChanged), Pick(x => x.CustomOption),
                Pick(x => x.EnumOption), Pick(x => x.BinOption), Pick(x => x.IntOption), Pick(x => x.RegexOption),
                Pick(x => x.StaticOption), Pick(x => x.NotifyOnChanged), Pick(x => x.Priority), Pick(x => x.IsHidden),
                locations, Pick(x => x.ProductCodes), Pick(x => x.FirmwareVersion), Pick(x => x.MiddlewareVersion))
            {
                GroupDisplayNameOverrides = GroupDisplayNameOverrides
            };
        }

        // The single-location case reads every memory field, and MemoryLocation is set in the
        // initializer rather than the constructor.
        return new FirmwareParameter(name, Group, GroupDisplayName, GroupDescription, GroupCategory, GroupPriority,
            Pick(x => x.DefaultValue), null, Pick(x => x.MemoryBlockSize), Pick(x => x.ASDCommand),
            Pick(x => x.MemoryType), Pick(x => x.FlagBitMask), Pick(x => x.DataType), displayName, description,
            Pick(x => x.ListenOnChanged), Pick(x => x.CustomOption), Pick(x => x.EnumOption), Pick(x => x.BinOption),
            Pick(x => x.IntOption), Pick(x => x.RegexOption), Pick(x => x.StaticOption), Pick(x => x.NotifyOnChanged),
            Pick(x => x.RebootRequired), Pick(x => x.Priority), Pick(x => x.IsHidden), Pick(x => x.ProductCodes),
            Pick(x => x.FirmwareVersion), Pick(x => x.MiddlewareVersion))
        {
            MemoryLocation = Pick(x => x.MemoryLocation),
            GroupDisplayNameOverrides = GroupDisplayNameOverrides
        };
    }
}
