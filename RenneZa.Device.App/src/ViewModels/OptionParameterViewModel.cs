/*
 * Keeps a dropdown parameter's selected option and its raw value in step. Setting SelectedItem
 * copies the option's Values into Value, announces the selection to other listeners and re-runs
 * validation. Import and export work by option display name, with fallback names also accepted.
 * InitializeAsync awaits the device's raw values, turns them into strings and selects the option
 * whose normalised Values match them in order. Relay-number parameters then get a separate
 * re-selection by their first value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.Common;


namespace RenneZa.Device.App.ViewModels;

public partial class OptionParameterViewModel : SingleParameterViewModel
{
    /// <summary>
    /// A null options list leaves Options null rather than empty.
    /// </summary>
    public OptionParameterViewModel(IAppParameter parameter, List<EnumerableOption>? options) : base(parameter)
    {
        _options = options?.ToObservableCollection();
    }

    /// <summary>
    /// On the first selection there is no old value, so every option is published as unselected.
    /// Otherwise only the old and new options are reset. The new option is then published as
    /// selected last, so it ends up true.
    /// </summary>
    private void OnSelectionChanged(EnumerableOption? oldValue, EnumerableOption? newValue)
    {
        if (oldValue == null)
        {
            foreach (var option in this.Options.GetOrEmpty())
            {
                PublishChangeValue(option, false);
            }
        }
        else
        {
            PublishChangeValue(oldValue, false);
            PublishChangeValue(newValue!, false);
        }

        PublishChangeValue(newValue!, true);

        ValidateErrors(false);
    }

    public override void AddDefaultError(string errorResultMessage)
    {
        this.AddError(nameof(SelectedItem), errorResultMessage);
    }

    /// <summary>
    /// Errors for SelectedItem are cleared and rebuilt each time, so a message is not added twice.
    /// The base check then runs on top.
    /// </summary>
    public override void ValidateErrors(bool skipMessageBroker = false)
    {
        ClearErrors(nameof(SelectedItem));

        if (SelectedItem == null)
            AddError(nameof(SelectedItem), "Must select an item from the dropdown");

        base.ValidateErrors(skipMessageBroker);
    }


    [ObservableProperty]
    private ObservableCollection<EnumerableOption>? _options;

    [ObservableProperty]
    private EnumerableOption? _selectedItem;

    /// <summary>
    /// Value is set before OnSelectionChanged so that the publish and validation steps see the new
    /// raw value. Value becomes null when the selection is cleared.
    /// </summary>
    partial void OnSelectedItemChanged(EnumerableOption? oldValue, EnumerableOption? newValue)
    {
        Value = newValue?.Values;

        OnPropertyChanged(nameof(Value));

        OnSelectionChanged(oldValue, newValue);

        if (IsDisabled)
            ValidateErrors(false);
    }

    /// <summary>
    /// The options come from the parameter's own enum options. If either the parameter or its
    /// EnumOption is null, Options stays null.
    /// </summary>
    public OptionParameterViewModel(IAppParameter parameter) : this(parameter, parameter?.EnumOption?.Options)
    {
    }

    /// <summary>
    /// Anything other than a non-empty string array, including null, unchecks the parameter before
    /// it is validated.
    /// </summary>
    protected override void OnValueChanged()
    {
        if (Value is not string[] arrayValue || arrayValue.Length == 0)
        {
            IsChecked = false;
        }

        ValidateErrors(false);
    }

    /// <summary>
    /// A selected option yields one entry per string. Any other Value, even null, is wrapped as a
    /// single-item list.
    /// </summary>
    public override List<object> Values
    {
        get
        {
            if (Value is not string[] arrayValue)
                return [Value];

            return arrayValue.Cast<object>().ToList();
        }
    }

    public override string? ExportValue()
    {
        return SelectedItem?.DisplayName;
    }

    /// <summary>
    /// When validate is false, a null value is matched like a name, so the selection becomes null
    /// unless some option's name or fallback is null.
    /// </summary>
    public override void ImportValue(string? value, bool validate = true)
    {
        if (value == null && validate)
            return;

        SelectedItem = Options!.FirstOrDefault(x => x.DisplayName == value || (x.DisplayNameFallBack?.Any(backup => backup == value) ?? false));
    }

    /// <summary>
    /// Uses the same name-or-fallback rule as ImportValue, but rejects null outright.
    /// </summary>
    public bool CanImportValue(string? value)
    {
        if (value == null)
            return false;

        return Options!.Any(x => x.DisplayName == value || (x.DisplayNameFallBack?.Any(backup => backup == value) ?? false));
    }


    public override async Task InitializeAsync(List<BaseParameterViewModel>? viewModels)
    {
        if (ValueTasks == null)
        {
            await base.InitializeAsync(viewModels);
            return;
        }

        // Each awaited value becomes a string. Bools become "True" or "False" so they can match
        // normalised option values.
        var array = new string[ValueTasks.Count];
        for (int i = 0; i < ValueTasks.Count; i++)
        {
            object value = await ValueTasks[i];
            array[i] = value switch
            {
                bool boolValue => boolValue ? bool.TrueString : bool.FalseString,
                _ => (await ValueTasks[i])!.ToString()!
            };
        }

        // For this parameter, a three-part value whose second part is "False" has its third part
        // forced to "0" before matching.
        if (this.Parameter.FullyQualifiedName == "Device.Settings.Phone.Volume" && array is { Length: 3 } && array[1] == "False")
            array[2] = "0";

        // Option values are normalised per sub-parameter type before an ordered comparison. For a
        // Bool sub-parameter, "0" becomes "False" and any other integer becomes "True".
        // Non-integers go through bool.Parse. HexOrBinary text is converted to an integer string,
        // or kept as is when conversion gives null. For example, option ["0"] on a Bool parameter
        // matches an awaited false.
        SelectedItem = Options!.FirstOrDefault(x => x.Values.Select((value, index) =>
            {
                if (Parameter.Parameters[index].ParameterDataType == ParameterDataType.Bool)
                {
                    return int.TryParse(value, out int integerValue) ? integerValue == 0 ? bool.FalseString : bool.TrueString : bool.Parse(value).ToString();
                }
                return Parameter.Parameters[index].ParameterDataType == ParameterDataType.HexOrBinary ? NumberHelper.ConvertHexOrBinaryToInteger(value)?.ToString() ?? value : value;
            }).SequenceEqual(array));

        //This is a hack of sorts to fix having the wrong selection
        if (Parameter.Name == "Ext.Relay.Number" && SelectedItem == null && !bool.Parse(array[1]))
            SelectedItem = this.Options!.First();

        // When more than one relay-number view model exists, the earlier match is replaced. The
        // option chosen is the one whose first value, read as an integer, equals the first awaited
        // value, with 0 used when that value cannot be parsed.
        if (Parameter.Name.StartsWith("Ext.Relay.Number"))
        {
            if (viewModels?.Count(x => x.Parameter.Name.StartsWith("Ext.Relay.Number")) > 1)
            {
                uint integerValue = uint.TryParse(array[0], out uint parsedValue) ? parsedValue : 0;
                SelectedItem = this.Options!.FirstOrDefault(x => x.Values is { Length: > 0 } && NumberHelper.ConvertHexOrBinaryToInteger(x.Values[0]) == integerValue);
            }
        }

        ValidateErrors(false);

        await base.InitializeAsync(viewModels);
    }
}
