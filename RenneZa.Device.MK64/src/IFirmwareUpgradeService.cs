/*
 * Contracts for upgrading device firmware and middleware. Raw image bytes are first split into
 * FirmwareSegment lists. Then a Begin call, per-segment uploads and an End call run against one
 * device in that order. The MK64 variant fixes the device type and adds a remote upgrade triggered
 * from a host and port.
 */
using RenneZa.Device.Common;

namespace RenneZa.Device.MK64;

public interface IFirmwareUpgradeService<TDevice> where TDevice : Common.IDevice
{
    List<FirmwareSegment> ProcessFirmwareSegments(byte[] firmwareData);

    List<FirmwareSegment> ProcessMiddlewareSegments(byte[] firmwareData);

    Task<bool> BeginFirmwareUpgrade(TDevice device);

    Task<bool> BeginMiddlewareUpgrade(TDevice device, List<FirmwareSegment> firmwareSegments, Action? onBeforeReconnect = null);

    Task UploadFirmwareSegment(TDevice device, FirmwareSegment firmwareSegment);

    Task<bool> UploadMiddlewareSegment(TDevice device, FirmwareSegment segment);

    Task EndFirmwareUpgrade(TDevice device);

    Task EndMiddlewareUpgrade(TDevice device, bool reboot = true);

    /// <summary>
    /// Reads one segment back from the given offset, typed to MK64Device even in the generic
    /// contract.
    /// </summary>
    Task<FirmwareSegment> DownloadFirmwareSegment(MK64Device device, int offset);
}

public interface IMK64FirmwareUpgradeService : IFirmwareUpgradeService<MK64Device>
{
    Task TriggerRemoteFirmwareUpgrade(MK64Device device, string host, int port);
}
