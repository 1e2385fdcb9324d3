/*
 * Prepares an MK64 device's pending configuration and turns it into the list of memory writes that
 * will be sent to it. Unless skipProcessing is set, it first changes pending values through the
 * Set*Parameter helpers: hidden fixed-value parameters, a DNS default, external relay polarity,
 * relay delay, multicast page priority and SIP server and proxy syncing. It then builds PIC writes
 * from PICParameterCache entries that differ from PICReadParameterCache, merging FlashRAM bytes
 * into block-sized writes. Next it recalculates the interleaved incoming and outgoing call
 * priorities. ASD writes for changed ASDParameterCache entries come last, so the order of these
 * steps matters because later steps read the caches the earlier ones fill.
 */
namespace RenneZa.Device.MK64
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Common;
    using NLog;

    using Timer = System.Timers.Timer;

    public partial class Mk64CommunicationService : IMk64CommunicationService, IDeviceCommunicationService<MK64Device>, IDeviceValidator
    {
        /// <summary>Apply the fixed and dependent parameter values, then collect the pending memory writes for the device.</summary>
        /// <param name="device">The MK64 device.</param>
        /// <param name="skipProcessing">Whether to skip the parameter adjustments and the call priority recalculation.</param>
        /// <returns>The list of memory writes.</returns>
        private async Task<List<MemoryWrite>> GetWriteableParameters(MK64Device device, bool skipProcessing)
        {
            // All parameter adjustments below only change the pending caches; the writes are built
            // from those caches later, so skipping this block leaves the caches exactly as the
            // caller set them.
            if (!skipProcessing)
            {
                // Only hidden FirmwareParameter entries with a StaticOption qualify; their pending
                // value is forced to that fixed value every time writes are gathered, whatever the
                // user chose.
                var staticParameters = device.Parameters
                    .Where(x => x != null && x.IsHidden && x.StaticOption != null)
                    .Where(x => x is FirmwareParameter)
                    .Cast<FirmwareParameter>();

                foreach (var parameter in staticParameters)
                {
                    // Data types other than Ascii, Binary and Bool fall through the switch and are
                    // left untouched.
                    switch (parameter.ParameterDataType)
                    {
                        case ParameterDataType.Ascii:
                            await this.SetAsciiParameter(device, parameter, parameter.StaticOption.AsciiValue).ConfigureAwait(false);
                            break;
                        case ParameterDataType.Binary:
                            await this.SetBinaryParameter(device, parameter, NumberHelper.ConvertHexOrBinaryToInteger(parameter.StaticOption.BinValue).Value).ConfigureAwait(false);
                            break;
                        case ParameterDataType.Bool:
                            await this.SetBoolParameter(device, parameter, parameter.StaticOption.BoolValue).ConfigureAwait(false);
                            break;
                    }
                }

                if (device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == @"IP.Settings.Static.DNS.Server.IP") is FirmwareParameter pDns &&
                    device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == @"IP.Settings.Mode") is FirmwareParameter pMode &&
                    this.GetNextASDValue(device, pMode.ASDCommand) == "0" &&
                    string.IsNullOrEmpty(this.GetNextASDValue(device, pDns.ASDCommand)))
                {
                    await this.SetAsciiParameter(device, pDns, "8.8.8.8").ConfigureAwait(false);
                }

                // Each external relay parameter is a parameter group; its second sub-parameter
                // holds the polarity bit that is read below.
                var incomingExternalRelays = device.Parameters.Where(x => x.FullyQualifiedName.StartsWith("Device.Settings.Ext.Relay.Number")).ToList();
                if (incomingExternalRelays.Count > 0)
                {
                    var externalActiveHigh = false;
                    foreach (var externalRelay in incomingExternalRelays)
                    {
                        var picParam = externalRelay.Parameters[1];
                        // The bit counts as set only when every bit of BitMask is set in the value
                        // from GetNextPicValue; for example a mask of 0x06 and a value of 0x04
                        // gives false.
                        bool? isBitSet = (this.GetNextPicValue(device, picParam.Address.Value, picParam.MemoryDataType) & picParam.BitMask) == picParam.BitMask;
                        if (isBitSet == true)
                        {
                            // One relay with the bit set is enough to make the shared polarity
                            // active high; the flag is never reset to false inside the loop.
                            externalActiveHigh = true;
                        }
                    }

                    // With two or more relays, the first relay's polarity bit is set to the
                    // combined result, so all relays follow one polarity.
                    if (incomingExternalRelays.Count > 1)
                    {
                        var subParameter = incomingExternalRelays[0].Parameters[1];
                        await this.SetBoolParameter(device, subParameter, externalActiveHigh).ConfigureAwait(false);
                    }

                    // A bare FirmwareParameter carrying only the TQ ASD command, so the combined
                    // polarity is also sent as an ASD setting alongside the PIC bit.
                    var tqCommand = new FirmwareParameter { ASDCommand = "TQ" };
                    await this.GetBoolParameter(device, tqCommand).ConfigureAwait(false);
                    await this.SetBoolParameter(device, tqCommand, externalActiveHigh).ConfigureAwait(false);
                }

                if (device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == @"Device.Settings.Relay.Activation.Delay") is FirmwareParameter pRelayDelayCommand)
                {
                    // Starts true and turns false as soon as one relay mode offering a Door Strike
                    // option holds a different value; relay modes without that option are skipped,
                    // so if none offer it the delay is kept.
                    var allRelaysDoorStrike = true;
                    var relayModes = device
                        .Parameters
                        .Where(x => x.FullyQualifiedName.StartsWith("Device.Settings.Relay.Mode"))
                        .Cast<FirmwareParameter>();

                    foreach (var parameter in relayModes)
                    {
                        var doorStrikeOption = parameter.EnumOption?.Options?.FirstOrDefault(x => x.DisplayName == @"Door Strike");
                        if (doorStrikeOption == null)
                        {
                            continue;
                        }

                        var binValue = await this.GetBinaryParameter(device, parameter).ConfigureAwait(false);
                        // The option value is a string, so the binary reading is compared through
                        // ToString; for example an option value "3" matches a read value of 3.
                        if (doorStrikeOption.Value != binValue.ToString())
                        {
                            allRelaysDoorStrike = false;
                        }
                    }

                    if (!allRelaysDoorStrike)
                    {
                        // The activation delay is cleared to an empty string unless every checked
                        // relay is in Door Strike mode.
                        await this.SetAsciiParameter(device, pRelayDelayCommand, "").ConfigureAwait(false);
                    }
                }

                // Uses the cached PIC byte at the timeout's address; a missing address becomes 0
                // through GetValueOrDefault.
                if (device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == @"Device.Settings.Multicast.Page.Length.Timeout") is FirmwareParameter pLengthTimeout &&
                    device.GetCachedPICByte(pLengthTimeout.Address.GetValueOrDefault(), pLengthTimeout.MemoryDataType) == 0)
                {
                    // Only page sources with exactly three sub-parameters are touched, so indexing
                    // Parameters[2] below stays in range.
                    var pageSources = device.Parameters
                        .Where(x => x.FullyQualifiedName.StartsWith(@"Device.Settings.Multicast.Page.Source."))
                        .Where(p => p.Parameters.Count == 3);

                    foreach (var parameter in pageSources)
                    {
                        var targetPriorityParameter = parameter.Parameters[2];
                        // With a zero page length timeout, the third sub-parameter of every page
                        // source is set to false.
                        await this.SetBoolParameter(device, targetPriorityParameter, false).ConfigureAwait(false);
                    }
                }

                if (device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == @"SIP.Server" && x is FirmwareParameter) is FirmwareParameter pSipServerParameter)
                {
                    var eeSipServer = device.Parameters?.FirstOrDefault(x => x.FullyQualifiedName == @"SIP.EE.Server") as FirmwareParameter;
                    var eeSipAltServer = device.Parameters?.FirstOrDefault(x => x.FullyQualifiedName == @"SIP.EE.Alternate.Server") as FirmwareParameter;

                    // A value already pending in ASDParameterCache wins; the current value is
                    // looked up and compared with the EE copies only when nothing is pending.
                    if (!device.ASDParameterCache.TryGetValue(pSipServerParameter.ASDCommand, out string sipServerParameterValue))
                    {
                        sipServerParameterValue = this.GetNextASDValue(device, pSipServerParameter.ASDCommand);

                        // The device is treated as running on the alternate server only when both
                        // EE copies exist, the current server is not empty and, checked next, it
                        // equals the EE alternate server.
                        bool isOnAlternateServer = eeSipServer is not null && eeSipAltServer is not null && !string.IsNullOrEmpty(sipServerParameterValue);
                        if (isOnAlternateServer)
                        {
                            var currentPeSipAltServer = await this.GetAsciiParameter(device, eeSipAltServer).ConfigureAwait(false);
                            isOnAlternateServer = sipServerParameterValue == currentPeSipAltServer;
                        }

                        if (isOnAlternateServer)
                        {
                            var currentPeSipServer = await this.GetAsciiParameter(device, eeSipServer).ConfigureAwait(false);
                            if (!string.IsNullOrEmpty(currentPeSipServer))
                            {
                                // When running on the alternate server and the EE primary is
                                // known, the SIP server is moved back to the EE primary value.
                                sipServerParameterValue = currentPeSipServer;
                                await this.SetAsciiParameter(device, pSipServerParameter, sipServerParameterValue).ConfigureAwait(false);
                            }
                        }
                    }

                    if (eeSipServer != null)
                    {
                        // The EE server copy always mirrors the resolved SIP server value,
                        // including a value that was pending from the start.
                        await this.SetAsciiParameter(device, eeSipServer, sipServerParameterValue).ConfigureAwait(false);
                    }

                    if (device.Parameters?.FirstOrDefault(x => x.FullyQualifiedName == @"SIP.Proxy") is FirmwareParameter pSipProxyParameter)
                    {
                        var sipProxyPe = device.Parameters?.FirstOrDefault(x => x.FullyQualifiedName == @"SIP.EE.Proxy") as FirmwareParameter;

                        // Like the server, a pending proxy value is used as it stands; otherwise
                        // the current value is checked against the EE alternate proxy.
                        if (!device.ASDParameterCache.TryGetValue(pSipProxyParameter.ASDCommand, out string proxyParameterValue))
                        {
                            proxyParameterValue = this.GetNextASDValue(device, pSipProxyParameter.ASDCommand);

                            if (sipProxyPe != null &&
                                device.Parameters?.FirstOrDefault(x => x.FullyQualifiedName == @"SIP.EE.Alternate.Proxy") is FirmwareParameter sipAltProxyPe)
                            {
                                string peSipAltProxy = await this.GetAsciiParameter(device, sipAltProxyPe).ConfigureAwait(false);
                                string peSipProxy = await this.GetAsciiParameter(device, sipProxyPe).ConfigureAwait(false);

                                if (peSipAltProxy == proxyParameterValue && !string.IsNullOrEmpty(peSipProxy))
                                {
                                    proxyParameterValue = peSipProxy;

                                    await this.SetAsciiParameter(device, pSipProxyParameter, peSipProxy).ConfigureAwait(false);
                                }
                                else if (string.IsNullOrEmpty(proxyParameterValue) && !string.IsNullOrEmpty(sipServerParameterValue))
                                {
                                    proxyParameterValue = sipServerParameterValue;

                                    await this.SetAsciiParameter(device, pSipProxyParameter, sipServerParameterValue).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                // Without the EE proxy pair, the proxy follows the SIP server when
                                // it is empty or when it equals the EE alternate server.
                                var isProxySyncRequired = string.IsNullOrEmpty(proxyParameterValue);
                                if (!isProxySyncRequired && eeSipAltServer != null)
                                {
                                    var sipAltServerString = await this.GetAsciiParameter(device, eeSipAltServer).ConfigureAwait(false);
                                    isProxySyncRequired = sipAltServerString == proxyParameterValue;
                                }

                                if (isProxySyncRequired)
                                {
                                    proxyParameterValue = sipServerParameterValue;
                                    await this.SetAsciiParameter(device, pSipProxyParameter, sipServerParameterValue).ConfigureAwait(false);
                                }
                            }
                        }
                        else
                        {
                            // If SIP server is set but SIP proxy is not, sync SIP Proxy to the SIP server by default.
                            if (string.IsNullOrEmpty(proxyParameterValue) && !string.IsNullOrEmpty(sipServerParameterValue))
                            {
                                proxyParameterValue = sipServerParameterValue;
                                await this.SetAsciiParameter(device, pSipProxyParameter, proxyParameterValue).ConfigureAwait(false);
                            }
                        }

                        if (sipProxyPe != null)
                        {
                            // Mirrors the final proxy value into the EE proxy copy, the same way
                            // the server is mirrored above.
                            await this.SetAsciiParameter(device, sipProxyPe, proxyParameterValue).ConfigureAwait(false);
                        }
                    }

                    if (eeSipAltServer != null &&
                        device.Parameters?.FirstOrDefault(x => x.FullyQualifiedName == @"SIP.EE.Alternate.Proxy") is FirmwareParameter sipAltProxyParameter)
                    {
                        var sipAltServerString = await this.GetAsciiParameter(device, eeSipAltServer).ConfigureAwait(false);
                        var sipAltProxyString = await this.GetAsciiParameter(device, sipAltProxyParameter).ConfigureAwait(false);
                        // An empty alternate proxy takes the alternate server value; an alternate
                        // proxy that is already set is kept.
                        if (string.IsNullOrEmpty(sipAltProxyString) && !string.IsNullOrEmpty(sipAltServerString))
                        {
                            await this.SetAsciiParameter(device, sipAltProxyParameter, sipAltServerString).ConfigureAwait(false);
                        }
                    }

                    // With middleware below 6, UO is set to 1 only for a loopback SIP server.
                    if (System.Version.TryParse(device.MiddlewareVersion, out var middlewareVersion) && middlewareVersion.Major < 6)
                    {
                        if (sipServerParameterValue == "127.0.0.1")
                        {
                            // Written straight into the cache rather than through
                            // SetAsciiParameter, so it becomes an ASD write below only if
                            // IsASDParameterChanged reports a change.
                            device.ASDParameterCache["UO"] = "1";
                        }
                        else
                        {
                            device.ASDParameterCache["UO"] = "0";
                        }
                    }
                }
            }

            var writeableParameters = new List<MemoryWrite>();
            // Priority slots 1 to 12 as bytes; the helpers below may replace this list.
            var priorities = Enumerable.Range(1, 12).Select(x => (byte)x).ToList();

            if (!skipProcessing)
            {
                // Runs only when VH has a non-empty next value that differs from the last value
                // read from the device; "F" picks the Standard priority parameters and any other
                // value the Polycom ones.
                var callPriorityMode = this.GetNextASDValue(device, "VH");
                if (!string.IsNullOrEmpty(callPriorityMode) &&
                    device.ASDReadParameterCache.TryGetValue("VH", out string previousCallPriorityMode) &&
                    callPriorityMode != previousCallPriorityMode)
                {
                    string modeSuffix = callPriorityMode == "F" ? "Standard" : "Polycom";

                    var incomingPriority = device.Parameters.FirstOrDefault(x => x.Name == "Incoming.Call.Priority." + modeSuffix);
                    if (incomingPriority != null)
                    {
                        ApplyCallPriorityParameter(incomingPriority, device, writeableParameters, priorities);
                    }

                    var outgoingPriority = device.Parameters.FirstOrDefault(x => x.Name == "Outgoing.Call.Priority." + modeSuffix);
                    if (outgoingPriority != null)
                    {
                        ApplyCallPriorityParameter(outgoingPriority, device, writeableParameters, priorities);
                    }
                }
            }

            // Keys have the form "MemoryType:HexAddress", for example "FlashRAM:1A" parses to
            // address 26 with isFlash true; entries equal to the last read value are skipped, so
            // only real changes become writes.
            foreach (var entry in device.PICParameterCache.OrderBy(x => x.Key))
            {
                if (device.PICReadParameterCache.ContainsKey(entry.Key) && device.PICReadParameterCache[entry.Key] == entry.Value)
                {
                    continue;
                }

                string[] keySplit = entry.Key.Split(':');
                uint address = Convert.ToUInt32(keySplit[1], 16);
                bool isFlash = keySplit[0] == "FlashRAM";
                uint blockAddress = address;

                if (isFlash)
                {
                    // Looks for a FlashRAM write already started for this block; because the
                    // arithmetic is unsigned, an address below an existing block's start wraps to
                    // a large number and fails the size test.
                    var existingWrite = writeableParameters
                        .Where(x => x is PICMemoryWrite)
                        .Cast<PICMemoryWrite>()
                        .FirstOrDefault(x => x.MemoryType == keySplit[0] && address - x.Address < FlashBlockSize);

                    if (existingWrite != null)
                    {
                        // The existing write's address is rounded down to its block start, so
                        // offset is the byte's position inside that block's buffer.
                        uint offset = address - existingWrite.Address.Value / FlashBlockSize * FlashBlockSize;
                        existingWrite.Value[(int)offset] = entry.Value;
                        // The byte is merged into the existing block write instead of starting a
                        // new one, so each block is written once.
                        continue;
                    }
                }

                byte value = entry.Value;
                byte[] data;
                if (isFlash)
                {
                    data = new byte[64];
                    // Integer division then multiplication rounds the address down to the start of
                    // its flash block.
                    blockAddress = address / FlashBlockSize * FlashBlockSize;
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Keys are built as uppercase hex without padding, matching how the keys
                        // are parsed above; bytes never read from the device are filled with 0.
                        string flashKey = $"FlashRAM:{blockAddress + i:X}";
                        data[i] = device.PICReadParameterCache.TryGetValue(flashKey, out byte cachedValue) ? cachedValue : (byte)0;
                    }

                    // The changed byte overwrites its slot in a block that otherwise holds the
                    // last read contents, so the rest of the block is written back unchanged.
                    data[(int)(address - blockAddress)] = value;
                }
                else
                {
                    // Non-flash memory is written one byte at a time at its own address.
                    data = new byte[] { value };
                }

                writeableParameters.Add(new PICMemoryWrite
                {
                    Address = blockAddress,
                    Value = data,
                    MemoryType = keySplit[0],
                    ParameterName = null,
                });
            }

            // A snapshot of the PIC writes so far, used to find writes already queued for the
            // priority addresses.
            var picWrites = writeableParameters.Where(x => x is PICMemoryWrite).Cast<PICMemoryWrite>().ToList();

            if (!skipProcessing)
            {
                var inboundParameter = device.Parameters.FirstOrDefault(x => x.Name.Contains("Incoming.Call.Priority"));
                // The priority address comes from the parameter itself or, for a parameter group,
                // from its first sub-parameter; with neither, the address is null and the
                // recalculation is skipped.
                uint? inboundAddress = inboundParameter switch
                {
                    FirmwareParameter firmwareParameter => firmwareParameter.Address,
                    MultiFirmwareParameter multiParameter => multiParameter.Parameters.FirstOrDefault()?.Address,
                    _ => null,
                };
                MemoryDataType inboundDataType = inboundParameter switch
                {
                    FirmwareParameter firmwareParameter => firmwareParameter.MemoryDataType,
                    MultiFirmwareParameter multiParameter => multiParameter.Parameters.FirstOrDefault()?.MemoryDataType ?? default,
                    _ => default,
                };

                if (inboundAddress.HasValue)
                {
                    var outboundParameter = device.Parameters.FirstOrDefault(x => x.Name.Contains("Outgoing.Call.Priority"));
                    uint? outboundAddress = outboundParameter switch
                    {
                        FirmwareParameter firmwareParameter => firmwareParameter.Address,
                        MultiFirmwareParameter multiParameter => multiParameter.Parameters.FirstOrDefault()?.Address,
                        _ => null,
                    };
                    MemoryDataType outboundDataType = outboundParameter switch
                    {
                        FirmwareParameter firmwareParameter => firmwareParameter.MemoryDataType,
                        MultiFirmwareParameter multiParameter => multiParameter.Parameters.FirstOrDefault()?.MemoryDataType ?? default,
                        _ => default,
                    };

                    bool hasOutbound = outboundAddress.HasValue;
                    var inboundWrite = picWrites.FirstOrDefault(x => x.Address == inboundAddress);
                    PICMemoryWrite outboundWrite = null;
                    byte inboundCurrent = 0;
                    byte outboundCurrent = 0;

                    string inboundKey = device.GetCacheFormatString(inboundAddress.Value, inboundDataType);
                    // A key present in PICParameterCache means the user changed this priority; the
                    // read cache gives the current device value, or 0 when never read.
                    bool inboundChanged = device.PICParameterCache.ContainsKey(inboundKey);
                    if (device.PICReadParameterCache.TryGetValue(inboundKey, out byte inboundRead))
                    {
                        inboundCurrent = inboundRead;
                    }

                    string outboundKey = null;
                    bool outboundChanged = false;
                    if (hasOutbound)
                    {
                        outboundWrite = picWrites.FirstOrDefault(x => x.Address == outboundAddress);
                        outboundKey = device.GetCacheFormatString(outboundAddress.Value, outboundDataType);
                        outboundChanged = device.PICParameterCache.ContainsKey(outboundKey);
                        if (device.PICReadParameterCache.TryGetValue(outboundKey, out byte outboundRead))
                        {
                            outboundCurrent = outboundRead;
                        }
                    }

                    // New values are passed only for changed priorities, so the recalculation can
                    // tell a user edit from an unchanged current value.
                    byte? inboundNew = inboundChanged ? device.PICParameterCache[inboundKey] : null;
                    byte? outboundNew = outboundChanged ? device.PICParameterCache[outboundKey] : null;

                    // The 12 matches the number of slots in the default priorities list; the
                    // returned list replaces it and is passed to ApplyCallPriorities below.
                    var (inboundPriority, outboundPriority, recalculatedPriorities) =
                        RecalculateInterleavedPriorities(inboundCurrent, outboundCurrent, inboundNew, outboundNew, hasOutbound, 12);
                    priorities = recalculatedPriorities;

                    if (inboundWrite != null)
                    {
                        // A write already queued for this address gets the recalculated value, so
                        // the raw user value is never sent.
                        inboundWrite.Value = new byte[] { inboundPriority };
                    }
                    else if (inboundPriority != inboundCurrent)
                    {
                        // No queued write exists, so one is added only when the recalculated
                        // priority differs from the device's current value.
                        writeableParameters.Add(new PICMemoryWrite
                        {
                            MemoryType = inboundDataType.ToString(),
                            Address = inboundAddress,
                            Value = new byte[] { inboundPriority },
                        });
                    }

                    if (hasOutbound)
                    {
                        if (outboundWrite != null)
                        {
                            outboundWrite.Value = new byte[] { outboundPriority };
                        }
                        else if (outboundPriority != outboundCurrent)
                        {
                            writeableParameters.Add(new PICMemoryWrite
                            {
                                MemoryType = outboundDataType.ToString(),
                                Address = outboundAddress,
                                Value = new byte[] { outboundPriority },
                            });
                        }
                    }

                    // Runs only after both priority writes are settled, since it receives the
                    // recalculated priority list.
                    ApplyCallPriorities(device, writeableParameters, priorities);
                }
            }

            foreach (var entry in device.ASDParameterCache)
            {
                // Each cached ASD value becomes a write only when IsASDParameterChanged reports
                // it, so ASD writes follow every PIC write in the returned list.
                if (this.IsASDParameterChanged(device, entry.Key, entry.Value))
                {
                    writeableParameters.Add(new ASDMemoryWrite
                    {
                        ValueString = entry.Value,
                        MemoryType = null,
                        ASDCommand = entry.Key,
                        ParameterName = null,
                    });
                }
            }

            // Writes are ordered as added: any from the VH mode change first, then PIC writes by
            // cache key, then added priority writes and those from ApplyCallPriorities, then ASD
            // writes.
            return writeableParameters;
        }
    }
}
