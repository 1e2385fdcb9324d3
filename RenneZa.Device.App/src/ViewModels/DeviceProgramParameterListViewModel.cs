/*
 * Runs a batch of device memory-write sessions, shows their combined progress, and then waits for
 * devices that reboot to come back before closing the view. SetupDevices must be called before
 * LoadAsync, because it starts the session tasks that LoadAsync awaits. The load steps run in
 * order: finish the sessions, build the progress view, wait for the progress sources under the
 * command semaphore, then poll for reboots. UnloadAsync shares the cancellation source and
 * disposeFailed flag with LoadAsync, so an unload at any point stops the polling.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels
{
    public partial class DeviceProgramParameterListViewModel
       (IDeviceParameterListService deviceParameterListService,
        IDeviceCacheSession deviceCacheSession) : ViewModelBase
    {
        private readonly IDeviceParameterListService _deviceParameterListService = deviceParameterListService;
        private readonly IDeviceCacheSession _deviceCacheSession = deviceCacheSession;

        [ObservableProperty]
        public partial CollapsibleProgressViewModel? CollapsibleProgressViewModel { get; set; }

        [ObservableProperty]
        public partial bool IsCompleted { get; set; }

        /// <summary>
        /// Assigned only after the write phase, so an unload before then finds it null and sets
        /// disposeFailed instead.
        /// </summary>
        private CancellationTokenSource? _cts;
        private List<Task<ProgressBarModel>>? _sessionTasks;
        private List<DeviceModel>? _devices;
        private bool _reconnectOnReboot;
        private bool disposeFailed = false;

        public void SetupDevices(List<DeviceModel> supportedDevices, bool reconnectOnReboot)
        {
            _reconnectOnReboot = reconnectOnReboot;
            _devices = supportedDevices;

            // Assign batch ID for parallel connection safety
            ConnectionBatchHelper.AssignBatchId(supportedDevices);

            // Sessions start here, with no cancellation, and run while the view is still loading.
            _sessionTasks = supportedDevices.Select(x => _deviceParameterListService.CreateDeviceMemoryWriteSession(x, CancellationToken.None, reconnectOnReboot)).ToList();
        }

        public override async Task LoadAsync()
        {
            await Task.WhenAll(_sessionTasks!);

            var progressBarModels = _sessionTasks!.Select(x => x.Result).ToList();

            // The percentage uses integer division, so 1 of 3 shows 33%; a total of 0 drops the
            // percentage.
            CollapsibleProgressViewModel = CreateCollapsibleProgressViewModel(progressBarModels, "Programming devices...",
                                                                              (completed, total) => total > 0 ? $"Programming settings... {completed * 100 / total}%" : "Programming settings...",
                                                                              "Programming complete");

            await CommandSemaphore.WaitAsync();

            try
            {
                await Task.WhenAll(CollapsibleProgressViewModel.Summary.SourceModels.Select(x => ProgressBarService.WhenAllAsync(x.Source, CancellationToken.None)));
            }
            finally
            {
                CommandSemaphore.Release();
            }

            // Works on a copy, so removing finished devices leaves _devices intact.
            var devices = _devices!.ToList();
            var cts = new CancellationTokenSource();
            var token = cts.Token;
            _cts = cts;
            // A view unloaded during the writes stops the wait at once.
            if (disposeFailed)
                cts.Cancel();
            // Caps the polling at 60 rounds of 500 ms, about 30 seconds.
            var timeOut = 60;

            // remove devices that do not need reboot
            devices.RemoveAll(x => x.Device is MK64Device mk64 && !mk64.IsRebootRequired);

            try
            {
                while (timeOut-- > 0 && devices.Count > 0)
                {
                    await Task.Delay(500, token);

                    // check if devices are rebooted and ready for next step
                    if (_reconnectOnReboot)
                    {
                        // Devices are matched against the connected session list by Equals; any
                        // device that never reconnects keeps the loop running until timeout.
                        foreach (var connectedDevice in _deviceCacheSession.ConnectedDeviceSession.ConnectedDevices)
                        {
                            devices.Remove(connectedDevice);
                        }
                    }
                    else
                    {
                        devices.RemoveAll(x => x.DeviceStatus == DeviceStatus.Ready);
                    }
                }

                // On timeout the view stays open, but IsCompleted is still set below.
                if (devices.Count == 0)
                {
                    Close?.Invoke();
                }
            }
            catch (OperationCanceledException)
            { }
            finally
            {
                if (disposeFailed && _cts != null)
                {
                    await _cts.CancelAsync();
                    _cts.Dispose();
                }
            }

            IsCompleted = true;
        }

        public override async Task UnloadAsync()
        {
            CollapsibleProgressViewModel?.Cleanup();

            if (_cts != null)
            {
                await _cts.CancelAsync();
                _cts.Dispose();
            }
            else
            {
                disposeFailed = true;
            }
        }
    }
}
