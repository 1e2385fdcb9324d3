using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Helpers;

public static class ConnectionBatchHelper
{
    /// <summary>
    /// Marks the devices as one batch, so one answer to an alarm prompt can apply to all of them.
    /// </summary>
    public static void AssignBatchId(IEnumerable<DeviceModel> devices)
    {
        var batchId = Guid.NewGuid();
        foreach (var device in devices)
            device.ConnectionBatchId = batchId;
    }
}
