/*
 * Reads a device's event log through the communication service and hands the decoded entries to a
 * callback on the UI thread. It reads either every flash block or only the range between the
 * stored read position and end position. LoadEventLogFromDevice builds one deferred ProgressTask
 * and returns its progress session. That task takes the device semaphore, reads blocks into a list
 * captured by the closure, converts and trims them to the unread entries, and releases the
 * semaphore in a finally. MarkAllAsRead moves the read position to the end position. The remaining
 * methods check the device type and forward settings or single-block decoding to the same service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.Common;
using RenneZa.Device.App.Exceptions;
using RenneZa.Device.App.Models;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public class EventLogService : BaseService, IEventLogService
{
    private readonly IGenericDeviceCommunicationService _deviceCommunicationService;

    public EventLogService(IGenericDeviceCommunicationService deviceCommunicationService)
    {
        _deviceCommunicationService = deviceCommunicationService;
    }

    /// <summary>
    /// Throws UnsupportedDeviceFamilyException at once if the device is not an ISupportedDevice;
    /// everything else runs later inside the task, and onComplete is not called if that task is
    /// cancelled.
    /// </summary>
    public ProgressBarModel LoadEventLogFromDevice(DeviceModel deviceModel, string[] entryCodeTenantNames, string[] phoneNumberTenantNames, Action<List<EventLog>> onComplete, CancellationToken cancellationToken, bool loadOnlyUnread = true)
    {
        var device = deviceModel.Device as ISupportedDevice;
        if (device is null)
        {
            throw new UnsupportedDeviceFamilyException();
        }
        // Read before the task runs and used as the upper bound for both full and unread reads.
        var maxBlocks = _deviceCommunicationService.GetTotalEventLogBlocks(device);
        var taskList = new List<ProgressTask>();
        var totalBlocks = new List<byte[]>();
        var startPosition = 0;
        var endPosition = 0;
        var hasNewData = true;
        taskList.Add(new ProgressTask(async () =>
        {
            try
            {
                // The wait observes the token, so cancelling while waiting leaves without
                // acquiring the semaphore, and the inner finally only releases what was acquired.
                await device.DeviceSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    if (loadOnlyUnread)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        startPosition = await _deviceCommunicationService.GetEventLogReadPosition(device, false).ConfigureAwait(false);
                        endPosition = await _deviceCommunicationService.GetEventLogEndPosition(device, false).ConfigureAwait(false);
                        // Equal positions mean nothing unread; hasNewData then skips the block
                        // loop and the callback gets an empty list.
                        if (startPosition == endPosition)
                        {
                            hasNewData = false;
                        }
                        else if (startPosition > endPosition)
                        {
                            // When the end position is below the start, 32768 is added so the end
                            // lies after the start and the block range and entry count below stay
                            // positive; for example start 32704 and end 64 become 32704 and 32832.
                            endPosition += 32768;
                        }
                    }

                    if (!loadOnlyUnread || hasNewData)
                    {
                        uint firstBlock = 0;
                        var lastBlock = maxBlocks;
                        if (loadOnlyUnread && hasNewData)
                        {
                            // Positions are byte offsets in 64-byte blocks: start 136 and end 200
                            // give firstBlock 2 and lastBlock 4, so blocks 2 and 3 are read; the
                            // +1 includes the end block, and the clamp keeps a raised end within
                            // maxBlocks.
                            firstBlock = (uint)(startPosition / 64);
                            lastBlock = (uint)(endPosition / 64 + 1);
                            lastBlock = Math.Min(lastBlock, maxBlocks);
                        }
                        for (var block = firstBlock; block < lastBlock; block++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var flashBytes = await _deviceCommunicationService.GetEventLogBlock(device, block, cancellationToken, false).ConfigureAwait(false);
                            // IsAllZeroes is also true for an empty array, so an empty reply ends
                            // the loop the same way as a zero block.
                            if (IsAllZeroes(flashBytes))
                            {
                                // We can abort early, as there is no more data to load
                                break;
                            }
                            totalBlocks.Add(flashBytes);
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    if (loadOnlyUnread && !hasNewData)
                    {
                        // onComplete always runs on the UI thread, directly or through
                        // InvokeAsync, and runs while the device semaphore is still held.
                        if (Dispatcher.UIThread.CheckAccess())
                        {
                            onComplete([]);
                        }
                        else
                        {
                            await Dispatcher.UIThread.InvokeAsync(() => { onComplete([]); });
                        }
                        return;
                    }

                    var convertedEventLogEntries = _deviceCommunicationService.ConvertFlashBlocksToEventLogEntries(device, totalBlocks, entryCodeTenantNames, phoneNumberTenantNames);
                    List<EventLog> filteredEntries;
                    if (loadOnlyUnread)
                    {
                        // Each 64-byte block holds eight 8-byte entries; Skip drops entries before
                        // the start inside the first read block and Take counts up to the end
                        // entry: start 136, end 200 give startEntry 1 and entryCount (3-2)*8+1-1 =
                        // 8, so converted entries 1 to 8 are kept.
                        var startBlock = startPosition / 64;
                        var startEntry = startPosition % 64 / 8;
                        var endBlock = endPosition / 64;
                        var endEntry = endPosition % 64 / 8;
                        var entryCount = (endBlock - startBlock) * 8 + endEntry - startEntry;
                        filteredEntries = convertedEventLogEntries.Skip(startEntry).Take(entryCount).ToList();
                    }
                    else
                    {
                        // A full read keeps every converted entry.
                        filteredEntries = convertedEventLogEntries;
                    }

                    // Fill in the event log model
                    if (Dispatcher.UIThread.CheckAccess())
                    {
                        onComplete(filteredEntries);
                    }
                    else
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => { onComplete(filteredEntries); });
                    }
                }
                finally
                {
                    device.DeviceSemaphore.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is swallowed here, so the task ends normally without calling
                // onComplete; other exceptions are not caught.
                Logger.Debug("Event log loading was cancelled");
            }
        }));

        return CreateProgressSession(taskList, deviceModel.DisplayName, null, _ => "Reading event log blocks...");
    }

    public async Task MarkAllAsRead(DeviceModel deviceModel)
    {
        var device = deviceModel.Device as ISupportedDevice;
        if (device is null)
        {
            throw new UnsupportedDeviceFamilyException();
        }
        // Setting the read position to the end position makes the next unread-only load see equal
        // positions and return an empty list.
        var lastEventPosition = await _deviceCommunicationService.GetEventLogEndPosition(device, true);
        await _deviceCommunicationService.SetEventLogReadPosition(device, lastEventPosition, true);
    }

    public async Task<bool> GetLogDialPadErrors(DeviceModel deviceModel)
    {
        var device = deviceModel.Device as ISupportedDevice;
        if (device is null)
        {
            throw new UnsupportedDeviceFamilyException();
        }
        return await _deviceCommunicationService.GetLogDialPadErrors(device, true);
    }

    public async Task SetLogDialPadErrors(DeviceModel deviceModel, bool value)
    {
        var device = deviceModel.Device as ISupportedDevice;
        if (device is null)
        {
            throw new UnsupportedDeviceFamilyException();
        }
        await _deviceCommunicationService.SetLogDialPadErrors(device, value, true);
    }

    public async Task<bool> GetDisplayLiveLogging(DeviceModel deviceModel)
    {
        var device = deviceModel.Device as ISupportedDevice;
        if (device is null)
        {
            throw new UnsupportedDeviceFamilyException();
        }
        return await _deviceCommunicationService.GetDisplayLiveLogging(device, true);
    }

    public async Task SetDisplayLiveLogging(DeviceModel deviceModel, bool value)
    {
        var device = deviceModel.Device as ISupportedDevice;
        if (device is null)
        {
            throw new UnsupportedDeviceFamilyException();
        }
        await _deviceCommunicationService.SetDisplayLiveLogging(device, value, true);
    }

    public List<EventLog> DecodeEventLogData(DeviceModel deviceModel, byte[] eventData, string[] entryCodeTenantNames, string[] phoneNumberTenantNames)
    {
        var device = deviceModel.Device as ISupportedDevice;
        if (device is null)
        {
            throw new UnsupportedDeviceFamilyException();
        }
        // The whole byte array is passed as a single flash block to the same converter
        // LoadEventLogFromDevice uses, with no unread-range trimming.
        var flashBlocks = new List<byte[]> { eventData };
        return _deviceCommunicationService.ConvertFlashBlocksToEventLogEntries(device, flashBlocks, entryCodeTenantNames, phoneNumberTenantNames);
    }

    // Helper to check if a block is all zeroes
    internal static bool IsAllZeroes(byte[] block) => block.All(b => b == 0);
}
