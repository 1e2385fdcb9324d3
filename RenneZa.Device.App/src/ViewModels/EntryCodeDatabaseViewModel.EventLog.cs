using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using RenneZa.Core.App.Extensions;
using RenneZa.Device.App.Views;

namespace RenneZa.Device.App.ViewModels
{
    public partial class EntryCodeDatabaseViewModel
    {
        /// <summary>
        /// Shows all the event logs for this entry.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanOpenEventLog))]
        public async Task OpenEventLog()
        {
            // The event log window needs a device to show.
            if (DeviceModel?.DeviceModel == null)
            {
                return;
            }

            await Ioc.Default.GetRequiredService<EventLogWindow>().ShowWithActiveWindow<EventLogViewModel>(vm =>
            {
                vm.Device = DeviceModel.DeviceModel;
            });
        }

        private bool CanOpenEventLog() => DeviceModel?.DeviceModel != null;
    }
}
