/*
 * Fallback parameter view model that carries no value: Values is a one-element list holding null,
 * checks and imports are ignored, both exports are empty strings, and AddDefaultError files its
 * message under the name of Value.
 */
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

public class DefaultParameterViewModel : BaseParameterViewModel
{
    public DefaultParameterViewModel(IAppParameter parameter) : base(parameter)
    {
    }

    public override List<object> Values => [null];

    protected override void OnCheckChanged(bool value)
    {
        return;
    }


    public override string ExportValue()
    {
        return string.Empty;
    }

    public override string GetInitialExport()
    {
        return "";
    }

    public override void ImportValue(string value, bool validate = true)
    {
        return;
    }

    public override void AddDefaultError(string errorResultMessage)
    {
        AddError(nameof(Value), errorResultMessage);
    }
}
