/*
 * Opens the event log window for the device behind this phone book, handing that device to the
 * window's view model.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.Extensions;
using RenneZa.Device.App.Views;

namespace RenneZa.Device.App.ViewModels
{
    public partial class PhoneNumberDatabaseViewModel
    {
        public ICommand OpenEventLogCommand => this.CreateCommand(this.OpenEventLog, "OpenEventLogCommand");

        private async Task OpenEventLog()
        {
            // Both the entry and its device must be set; otherwise the command returns without
            // opening any window.
            if (this.DeviceModel?.DeviceModel == null)
            {
                return;
            }

            var window = Ioc.Default.GetRequiredService<EventLogWindow>();
            await window.ShowWithActiveWindow<EventLogViewModel>(vm =>
            {
                vm.Device = this.DeviceModel.DeviceModel;
            });
        }
    }
}
