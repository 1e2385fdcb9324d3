using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using RenneZa.Core.App.Logging;
using RenneZa.Core.App.UI;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels
{
    /// <summary>
    /// ViewModel for managing devices list.
    /// </summary>
    public abstract partial class BaseDeviceListViewModel : BaseViewModel
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseDeviceListViewModel"/> class.
        /// </summary>
        /// <param name="configuration">Configuration instance.</param>
        public BaseDeviceListViewModel(IConfiguration configuration)
            : base(configuration)
        {
        }

        #endregion

        #region Observable Properties

        /// <summary>
        /// Indicates whether devices are being connected.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        #endregion

        #region Relay Commands

        /// <summary>
        /// Connects to all devices.
        /// </summary>
        [RelayCommand]
        public async Task ConnectDevices(CancellationToken cancellationToken)
        {
            // Each connect run writes a new log file next to the executable, named by local time
            // to the millisecond (yyyyMMddHHmmssfff.txt). If MainModule is null, the folder
            // becomes empty and Path.Combine leaves just the file name, so the log goes to the
            // current directory.
            var exeFullPath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            var exeFolder = Path.GetDirectoryName(exeFullPath) ?? string.Empty;
            var logFilePath = Path.Combine(exeFolder, $"{DateTime.Now.ToString("yyyyMMddHHmmssfff")}.txt");
            // This token is checked again after the device loop to tell a timeout apart from a
            // normal finish.
            var timeoutCancellationToken = TimeoutTokenSource(cancellationToken);

            IsLoading = true;
            try
            {
                // The logger is created inside the try, so a failure to create the file is
                // reported in the status bar.
                var logger = new TextFileLogger(logFilePath);
                var connectedDevices = await PerformScanAsync(logger, timeoutCancellationToken);

                // Every listed device is given either its scanned client or null, so a device
                // missing from this scan loses its previous client.
                foreach (var device in DeviceList)
                {
                    var item = connectedDevices.FirstOrDefault(i => (i.HttpUri?.AbsoluteUri ?? string.Empty) == device.IpAddress);
                    if (item != null)
                    {
                        device.ConnectMk64Client(item);
                    }
                    else
                    {
                        device.ConnectMk64Client(null);
                    }
                }

                // On timeout, the clients assigned above are kept, but UpdateAll and the hook are
                // skipped.
                if (timeoutCancellationToken.IsCancellationRequested)
                {
                    // Math.Max keeps the reported timeout at least one second, so 0 shows as
                    // 00:00:01.
                    StatusNotificationText = $"Connect devices operation timed out after {TimeSpan.FromSeconds(Math.Max(1, ReadTimeoutSeconds))}.";
                    StatusNotificationColor = StatusNotificationColor.Failure;
                    return;
                }

                DeviceList.UpdateAll();
                // The hook is not awaited. IsLoading clears before it finishes, and its exceptions
                // never reach the catches below.
                _ = OnConnectDevicesAsync();
            }
            catch (OperationCanceledException)
            {
                StatusNotificationText = "Connect devices operation was cancelled.";
                StatusNotificationColor = StatusNotificationColor.Failure;
            }
            catch (NotSupportedException)
            {
                // NotSupportedException goes to the caller instead of the status bar. The finally
                // block still resets IsLoading.
                throw;
            }
            catch (Exception ex)
            {
                StatusNotificationText = $"Failed to connect to devices. {ex.Message}";
                StatusNotificationColor = StatusNotificationColor.Failure;
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Called when ConnectDevices is asynchronously performed.
        /// </summary>
        /// <returns>A task to wait for completion.</returns>
        protected virtual Task OnConnectDevicesAsync()
        {
            // The default does nothing; derived views override it to run work after a successful
            // connect.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Performs a scan and returns a list of devices.
        /// </summary>
        /// <param name="logger">Text file logger instance which has been created for this scan.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task to wait for completion.</returns>
        protected abstract Task<IReadOnlyList<IMk64DeviceClient>> PerformScanAsync(
            IVital101Logger logger,
            CancellationToken cancellationToken);

        #endregion
    }
}
