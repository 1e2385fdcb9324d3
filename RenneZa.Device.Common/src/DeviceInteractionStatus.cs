/*
 * Outcome of a device interaction, where each value carries readable text in its Description
 * attribute.
 */
using System.ComponentModel;

namespace RenneZa.Device.Common;

public enum DeviceInteractionStatus
{
    [Description("Interaction was successful")]
    Success,

    [Description("An error occured while interacting with the device")]
    Failed,

    [Description("An unknown error occured during interaction")]
    Unknown
}
