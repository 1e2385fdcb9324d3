/*
 * Distinguishes a firmware index obtained online from one held locally.
 */
using Newtonsoft.Json;

namespace RenneZa.Device.App.Models;

public enum FirmwareIndexType
{
    Online,
    Local
}
