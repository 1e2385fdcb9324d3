using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;
using Version = System.Version;

namespace RenneZa.Device.App.Services;

/// <summary>
/// Service to help write IP settings to a device.
/// </summary>
public interface IIPWriteService : IBaseService
{
    /// <summary>
    /// Creates a progress session for writing settings to the device.
    /// </summary>
    /// <param name="deviceModel">The device model.</param>
    /// <param name="ipSettings">The device IP parameters.</param>
    /// <param name="ipSettingsViewModel">The device ip settings view model </param>
    /// <param name="reconnectOnReboot">Whether to reconnect to the device after
    /// reboot.</param>
    ProgressBarModel WriteIPSettings(
        DeviceModel deviceModel,
        IPParameters ipSettings,
        DeviceIPSettingsViewModel ipSettingsViewModel,
        bool reconnectOnReboot);
}

/// <summary>
/// Service for writing IP settings to a device.
/// </summary>
public class IPWriteService : BaseService, IIPWriteService
{
    private readonly IGenericDeviceCommunicationService deviceCommunicationService;
    private readonly INotificationService notificationService;

    #region Constructors

    /// <summary>
    /// Initializes an instance of the <see cref="IPWriteService"/> class.
    /// </summary>
    public IPWriteService(
        IGenericDeviceCommunicationService deviceCommunicationService,
        INotificationService notificationService)
    {
        this.deviceCommunicationService = deviceCommunicationService;
        this.notificationService = notificationService;
    }

    #endregion

    /// <inheritdoc/>
    public ProgressBarModel WriteIPSettings(
        DeviceModel deviceModel,
        IPParameters ipSettings,
        DeviceIPSettingsViewModel ipSettingsViewModel,
        bool reconnectOnReboot)
    {
        // convert result to a work items list
        var supportedDevice = (ISupportedDevice)deviceModel.Device;

        // The mode is written first and sent as the index of the selected mode in IpModes, so the
        // order of that list must match the device's numbering.
        var workItems = new List<ProgressTask>
        {
            WorkItem(ipSettings.IPMode, ipSettingsViewModel.IpModes.IndexOf(ipSettingsViewModel.IpMode).ToString()),
        };

        // Static address fields are written only outside DHCP; in DHCP mode the device keeps its
        // current static values.
        if (!ipSettingsViewModel.IsDHCP)
        {
            workItems.Add(WorkItem(ipSettings.StaticIpAddress, ipSettingsViewModel.IpAddress));
            workItems.Add(WorkItem(ipSettings.StaticGateway, ipSettingsViewModel.Gateway));
            workItems.Add(WorkItem(ipSettings.StaticSubnetMask, ipSettingsViewModel.SubnetMask));
            // An empty DNS field falls back to a public resolver so the device never gets a blank
            // DNS entry.
            workItems.Add(WorkItem(ipSettings.StaticDNS, string.IsNullOrEmpty(ipSettingsViewModel.DnsServer) ? "8.8.8.8" : ipSettingsViewModel.DnsServer));
        }

        // add in vlan settings when minimum middleware version is reached
        if (Version.TryParse(deviceModel.MiddlewareVersion, out var middlewareVersion) && middlewareVersion >= new Version(6, 2, 6))
        {
            // VLAN parameters are sent only to middleware 6.2.6 or newer; a version string that
            // fails to parse is treated as too old and VLAN is skipped.
            workItems.Add(WorkItem(ipSettings.VlanTaggingEnabled, ipSettingsViewModel.IsVlanEnabled ? "1" : "0"));
            if (ipSettingsViewModel.IsVlanEnabled)
            {
                workItems.Add(WorkItem(ipSettings.VlanIdForAllPackets, ipSettingsViewModel.IdForAllPackets));
                workItems.Add(WorkItem(ipSettings.PcpForAllPackets, ipSettingsViewModel.PcpForAllPackets));
                workItems.Add(WorkItem(ipSettings.PcpForSipPackets, ipSettingsViewModel.PcpForSipPackets));
                workItems.Add(WorkItem(ipSettings.PcpForRtpPackets, ipSettingsViewModel.PcpForRtpPackets));
            }
        }

        // Reboot is always the last task, so every parameter write is attempted before the device
        // restarts.
        workItems.Add(new(async () =>
        {
            deviceModel.ConnectAfterReboot = reconnectOnReboot;
            await this.deviceCommunicationService.RebootDevice(deviceModel);
        },
            "Rebooting"));

        return CreateProgressSession(workItems, supportedDevice.DisplayName);

        ProgressTask WorkItem(FirmwareParameter parameter, string value)
        {
            // Each write runs up to three times, and the label shows the parameter name and the
            // value being written.
            return new ProgressTask(() => WorkItemSendParameter(parameter, value), $"Writing {parameter.Name} to {value}")
            {
                Retries = 3,
            };
        }

        async Task WorkItemSendParameter(FirmwareParameter parameter, string value)
        {
            DeviceInteractionStatus? status = default;

            // String and byte-array values are sent as ASCII and the device converts them by type;
            // a null value is sent as an empty string.
            if (parameter.ParameterDataType is ParameterDataType.Ascii)
            {
                // write ascii (device will convert to binary based on
                // parameter.type)
                status = await this.deviceCommunicationService.SetAsciiParameter(
                    supportedDevice,
                    parameter,
                    value ?? string.Empty);
            }
            else if (parameter.ParameterDataType == ParameterDataType.Binary)
            {
                // Int parameters must parse as a whole number, otherwise the task throws and its
                // retries are used.
                if (!long.TryParse(value, out var intVal))
                {
                    throw new Exception("Failed to convert value to int");
                }

                // write binary
                status = await this.deviceCommunicationService.SetBinaryParameter(supportedDevice, parameter, intVal);
            }

            // Any other data type leaves status null, which also leads to this warning.
            if (status != DeviceInteractionStatus.Success)
            {
                this.notificationService.NotifyWarning(
                    "Parameter Write Failed",
                    $"Failed to write parameter {parameter.Name} - {value}");
            }
        }
    }
}
