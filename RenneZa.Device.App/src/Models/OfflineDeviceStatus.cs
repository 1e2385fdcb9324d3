/*
 * Gives a device's offline cache state; Description attributes hold user-facing hints for three
 * states, while NotCached carries none.
 */
using System.ComponentModel;

namespace RenneZa.Device.App.Models;

public enum OfflineDeviceStatus
{
    [Description("Changes were made to the device, to restore these settings, right click Configure > Restore Settings")]
    Modified,
    [Description("Values are not cached yet, right click configure > settings to cache them")]
    NotSynced,
    [Description("All values have been cached and no changes have been made to settings")]
    Synced,
    NotCached
}
