using RenneZa.Core.App.Models;
using RenneZa.Device.App.Models;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

/// <summary>
/// Service for loading and managing device event log data.
/// Encapsulates the complex flash reading and event log decoding logic.
/// </summary>
public interface IEventLogService : Core.App.Services.IBaseService
{
    /// <summary>
    /// Starts a background task to load event logs from the device.
    /// </summary>
    /// <param name="deviceModel">The device to load logs from.</param>
    /// <param name="entryCodeTenantNames">Tenant names for entry code lookup.</param>
    /// <param name="phoneNumberTenantNames">Tenant names for phone number lookup.</param>
    /// <param name="onComplete">Callback invoked with the loaded event logs.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <param name="loadOnlyUnread">If true, only load unread events (partial load).</param>
    /// <returns>A progress tracking model.</returns>
    ProgressBarModel LoadEventLogFromDevice(
        DeviceModel deviceModel,
        string[] entryCodeTenantNames,
        string[] phoneNumberTenantNames,
        Action<List<EventLog>> onComplete,
        CancellationToken cancellationToken,
        bool loadOnlyUnread = true);

    /// <summary>
    /// Marks all events as read by setting the read position to the end position.
    /// </summary>
    /// <param name="deviceModel">The device to mark events as read on.</param>
    Task MarkAllAsRead(DeviceModel deviceModel);

    /// <summary>
    /// Gets whether dial pad errors should be logged.
    /// </summary>
    /// <param name="deviceModel">The device model (online or offline).</param>
    Task<bool> GetLogDialPadErrors(DeviceModel deviceModel);

    /// <summary>
    /// Sets whether dial pad errors should be logged.
    /// </summary>
    /// <param name="deviceModel">The device model (online or offline).</param>
    /// <param name="value">True to enable logging.</param>
    Task SetLogDialPadErrors(DeviceModel deviceModel, bool value);

    /// <summary>
    /// Gets whether live logging is displayed.
    /// </summary>
    /// <param name="deviceModel">The device model (online or offline).</param>
    Task<bool> GetDisplayLiveLogging(DeviceModel deviceModel);

    /// <summary>
    /// Sets whether live logging is displayed.
    /// </summary>
    /// <param name="deviceModel">The device model (online or offline).</param>
    /// <param name="value">True to enable display.</param>
    Task SetDisplayLiveLogging(DeviceModel deviceModel, bool value);

    /// <summary>
    /// Decodes event log entries from raw flash block data.
    /// </summary>
    /// <param name="deviceModel">The device model (Online or Offline).</param>
    /// <param name="eventData">Raw bytes read from flash.</param>
    /// <param name="entryCodeTenantNames">Tenant names for entry code lookup.</param>
    /// <param name="phoneNumberTenantNames">Tenant names for phone number lookup.</param>
    List<EventLog> DecodeEventLogData(
        DeviceModel deviceModel,
        byte[] eventData,
        string[] entryCodeTenantNames,
        string[] phoneNumberTenantNames);
}
