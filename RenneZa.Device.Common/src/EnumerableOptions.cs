/*
 * Describes a list of selectable options, each with a display name and the values it stands for.
 */
using System.Collections.Generic;

namespace RenneZa.Device.Common;

public class EnumerableOptions
{
    public List<EnumerableOption> Options { get; set; }
}

public class EnumerableOption
{
    private string[] _values;

    public string DisplayName { get; set; }

    public string[] Values
    {
        // A non-null Value takes precedence, so Values returns a one-element array holding it and
        // any array set earlier is ignored.
        get => Value is not null ? new[] { Value } : _values;
        set => _values = value;
    }

    public List<string> DisplayNameFallBack { get; set; }
    public string Value { get; set; }
    public string NotifyOnChanged { get; set; }
    public override string ToString() => DisplayName;
}
