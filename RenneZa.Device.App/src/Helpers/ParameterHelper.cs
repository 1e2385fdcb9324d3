using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Helpers;

public static class ParameterHelper
{
    /// <summary>
    /// The editor for a parameter: an action by its name (ViewModels/Actions/&lt;Name&gt;ActionViewModel),
    /// otherwise by the kind of option it offers.
    /// </summary>
    public static BaseParameterViewModel ConvertToViewModel(IAppParameter parameter)
    {
        if (parameter.IsAction)
        {
            var actionType = typeof(BaseActionViewModel).Assembly.GetType(
                $"{typeof(BaseActionViewModel).Namespace}.Actions.{parameter.Name.Replace(".", "")}ActionViewModel");
            return actionType is null
                ? new DefaultParameterViewModel(parameter)
                : (BaseParameterViewModel)ActivatorUtilities.CreateInstance(Ioc.Default, actionType, parameter);
        }

        return parameter switch
        {
            { EnumOption: not null } when parameter.Name.Contains("Call.Priority") => new PriorityOptionParameterViewModel(parameter),
            { EnumOption: not null } => new OptionParameterViewModel(parameter),
            FirmwareParameter { IntOption: not null } single => new IntParameterViewModel(single),
            FirmwareParameter { BinOption: not null } single => new BinaryParameterViewModel(single),
            _ => new DefaultParameterViewModel(parameter)
        };
    }

    /// <summary>
    /// The reads of the parameter's values from the device, one for each of its locations.
    /// </summary>
    public static List<Task<object?>> GetValueTasks(BaseParameterViewModel viewModel, ISupportedDevice device)
    {
        var communicationService = Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>();
        return viewModel.Parameter.Parameters
            .Select(parameter => communicationService.GetParameterAsObject(device, parameter))
            .ToList();
    }
}
