/*
 * Builds and sends framed PIC commands to an MK64 unit over its socket, and layers device
 * operations on top of them: alarm mute, CTS mode, encrypted credential changes, external flash
 * writes, SIP server switching, unit reset and card reads. Every PIC exchange goes through
 * PicCommand. It frames the command with the device's security bytes and a checksum, retries up to
 * three times, and extracts the payload between the first response header and the last closing
 * byte. Bit flags are described as WritableParameter values for GetBoolParameter and
 * SetBoolParameter. Credential commands are encrypted with a 16-entry cipher keyed from the
 * security code and prefixed with a nonce read from the unit.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using RenneZa.Device.Common;

namespace RenneZa.Device.MK64
{
    public partial class Mk64CommunicationService : IMk64CommunicationService
    {
        /// <summary>
        /// Queries the unit with ASD command SR. A reply containing NOT_REGISTERED in any letter
        /// case means not registered; anything else means registered.
        /// </summary>
        public async Task<RegistrationStatus> GetRegistrationStatus(MK64Device mk64Device)
        {
            var asdResponse = await this.GetASDCommand(mk64Device, "SR").ConfigureAwait(false);

            return asdResponse.Contains("NOT_REGISTERED", StringComparison.OrdinalIgnoreCase) ? RegistrationStatus.NotRegistered : RegistrationStatus.Registered;
        }

        public async Task<bool> IsAlarmActive(MK64Device mk64Device, AnnouncementStatus currentAnnouncementStatus)
        {
            // The first two labels need a firmware version above their threshold. A null
            // FirmwareVersionDecimal fails the guard, so those names fall to the default read of
            // RAM 45, as does exactly 1.40 for the first label. The other two labels always read
            // bit 0 of RAM 1480.
            switch (mk64Device.FirmwareName)
            {
                case "K17IP" when mk64Device.FirmwareVersionDecimal > 1.40m:
                case "K1906" when mk64Device.FirmwareVersionDecimal > 1.10m:
                case "KIOSK":
                case "K1902":
                    var flagInput = await this.GetDeviceRAM(mk64Device, 1480, true).ConfigureAwait(false);
                    return (flagInput & 0x01) > 0;
                default:
                    var input= await this.GetDeviceRAM(mk64Device, 45).ConfigureAwait(false);
                    // Active when that byte is 0x10. For the three names listed, it is also active
                    // at 0x35 unless the announcement status is Idle.
                    return input is 0x10 || (mk64Device.FirmwareName is "4TBIP" or "4TBIN" or "E16PG" && currentAnnouncementStatus != AnnouncementStatus.Idle && input == 0x35);
            }
        }

        /// <summary>
        /// Temporary mute flag: FlagBitMask "0" at EE address 0x24. PicCTSParameter uses
        /// FlagBitMask "1" at the same address.
        /// </summary>
        private static WritableParameter AlarmMuteParameter => new WritableParameter
        {
            Address = 0x24,
            MemoryType = MemoryDataType.EE.ToString(),
            FlagBitMask = "0",
        };

        /// <summary>
        /// Permanent mute lives in RAM, at a location chosen by firmware name. The first three
        /// names use 0x2D with flag 6 and the next two use 0x3E with flag 2. Any other name,
        /// including null, takes 0x2D with flag 4. FlagBitMask is the decimal text of flagBit, so
        /// 0x06 becomes "6".
        /// </summary>
        private static WritableParameter GetPermanentAlarmMuteParameter(string productType)
        {
            uint address;
            int flagBit;
            switch (productType)
            {
                case "4TBIP":
                case "4TBIN":
                case "E16PG":
                    address = 0x2D;
                    flagBit = 0x06;
                    break;
                case "KIOSK":
                case "K17IP":
                    address = 0x3E;
                    flagBit = 0x02;
                    break;
                default:
                    address = 0x2D;
                    flagBit = 0x04;
                    break;
            }

            return new WritableParameter
            {
                Address = address,
                MemoryType = MemoryDataType.RAM.ToString(),
                FlagBitMask = flagBit.ToString(),
            };
        }

        /// <summary>
        /// The permanent flag is checked first, so a unit with both flags set reports PermanentMute
        /// and the temporary flag is never read.
        /// </summary>
        public async Task<AlarmMuteStatus> GetAlarmStatus(MK64Device mk64Device)
        {
            var permanentParameter = Mk64CommunicationService.GetPermanentAlarmMuteParameter(
                productType: mk64Device.FirmwareName);
            if (await this.GetBoolParameter(mk64Device, parameter: permanentParameter).ConfigureAwait(false))
            {
                return AlarmMuteStatus.PermanentMute;
            }

            var tempParameter = Mk64CommunicationService.AlarmMuteParameter;
            if (await this.GetBoolParameter(mk64Device, parameter: tempParameter).ConfigureAwait(false))
            {
                return AlarmMuteStatus.TemporaryMute;
            }

            return AlarmMuteStatus.Unmute;
        }

        /// <summary>
        /// Reads both flags, works out the target pair and writes only the flags that differ,
        /// temporary first. Every status clears the flag it does not name. So TemporaryMute on a
        /// permanently muted unit sets the temporary flag, clears the permanent one and reboots the
        /// PIC.
        /// </summary>
        public async Task SetAlarmStatus(MK64Device device, AlarmMuteStatus alarmMuteStatus)
        {
            var permanentParameter = Mk64CommunicationService.GetPermanentAlarmMuteParameter(productType: device.FirmwareName);
            var tempParameter = Mk64CommunicationService.AlarmMuteParameter;

            var initialPermanent = await this.GetBoolParameter(device, permanentParameter, true).ConfigureAwait(false);
            var newPermanent = false;

            var initialTemp = await this.GetBoolParameter(device, tempParameter, true).ConfigureAwait(false);
            var newTemp = false;

            switch (alarmMuteStatus)
            {
                case AlarmMuteStatus.TemporaryMute:
                    newTemp = true;
                    break;
                case AlarmMuteStatus.PermanentMute:
                    newPermanent = true;
                    break;
                case AlarmMuteStatus.Unmute:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(paramName: nameof(alarmMuteStatus), actualValue: alarmMuteStatus, message: null);
            }

            if (initialTemp != newTemp)
            {
                await this.SetBoolParameter(
                    device,
                    parameter: tempParameter,
                    value: newTemp).ConfigureAwait(false);
            }

            if (initialPermanent != newPermanent)
            {
                await this.SetBoolParameter(
                    device,
                    parameter: permanentParameter, 
                    value: newPermanent).ConfigureAwait(false);
                // Only a changed permanent flag reboots the PIC; a change to the temporary flag
                // alone does not.
                await this.RebootPIC(device).ConfigureAwait(false);
            }

            // The three-second pause runs on every call, including when nothing was written.
            await Task.Delay(millisecondsDelay: 3000).ConfigureAwait(false);
        }

        /// <summary>
        /// CTS mode flag: FlagBitMask "1" at EE address 0x24, beside the temporary mute flag.
        /// </summary>
        static WritableParameter PicCTSParameter => new WritableParameter
        {
            Address = 0x24,
            MemoryType = MemoryDataType.EE.ToString(),
            FlagBitMask = "1",
        };

        public async Task SetCTSMode(MK64Device device, bool isEnabled)
        {
            await this.SetBoolParameter(device, PicCTSParameter, isEnabled, true).ConfigureAwait(false);
        }

        public async Task<bool> IsCTSModeEnabled(MK64Device device)
        {
            return await this.GetBoolParameter(device, PicCTSParameter, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the 8-byte cipher key. Each security code byte is added to the matching AppKeys
        /// byte, wrapping at 256, then XORed with AppKeyOps; for example 0xF0 + 0x20 wraps to 0x10
        /// before the XOR. SuffixKeyValues is copied last into the key's final bytes, overwriting
        /// whatever the loop put there. The code must be exactly AppKeys.Length bytes long, or
        /// ArgumentException is thrown.
        /// </summary>
        private byte[] CreateKey(byte[] securityCode)
        {
            if (securityCode.Length != AppKeys.Length)
            {
                throw new ArgumentException("Security code length is invalid");
            }

            var key = new byte[8];
            for (var i = 0; i < AppKeys.Length; i++)
            {
                key[i] = (byte) (securityCode[i] + AppKeys[i]);
                key[i] ^= AppKeyOps[i];
            }

            SuffixKeyValues.CopyTo(key, key.Length - SuffixKeyValues.Length);
            return key;
        }

        /// <summary>
        /// Key schedule for the 16-entry cipher. The box starts as 0..15; a first pass swaps
        /// entries by a running index mixed with the key, and a second pass swaps again by the
        /// box's own values. Only swaps are made, so the result is always a permutation of 0..15,
        /// and every index is masked with &amp; 15 to stay inside the box. The key must be
        /// non-empty because it is indexed with m % cryptKey.Length.
        /// </summary>
        private byte[] miniARCFOUR_CreateSBox(byte[] cryptKey)
        {
            int m, k = 0;
            byte x, y;
            byte[] byteSBox = new byte[16];

            // create SBox
            for (m = 0; m < 16; m++)
            {
                byteSBox[m] = (byte) m;
            }

            m = 0;
            do
            {
                // Example: k 3, box entry 7 and key byte 0x2A give (3 + 7 + 42) & 15 = 52 & 15 =
                // 4.
                k = ((k + byteSBox[m] + cryptKey[m % cryptKey.Length]) & 15);
                x = byteSBox[m];
                byteSBox[m] = byteSBox[k];
                byteSBox[k] = x;
                m++;
            } while (m < 16);

            /* initialize permutation */
            m = 0;
            k = 0;
            /* generate permutation */
            do
            {
                m = m & 15;
                x = byteSBox[m];
                k = k + x;
                k = k & 15;
                y = byteSBox[k];
                byteSBox[m] = y;
                byteSBox[k] = x;
                x = (byte) (x + y);

                x = (byte) (x & 15);
                y = byteSBox[x];

                m++;
            } while (m < 16);

            return byteSBox;
        }

        /// <summary>
        /// Works on a copy of the box, so the same sBox can encrypt several messages. The data is
        /// XORed in place and the same array is returned. Each data byte uses two keystream steps:
        /// the first supplies the low nibble and the second, shifted left by four, the high nibble,
        /// so nibbles 0x3 then 0xA give r = 0xA3. Running it again with the same sBox restores the
        /// input, because the keystream depends only on the box.
        /// </summary>
        private byte[] miniARCFOUR_Encrypt(byte[] sBox, byte[] data)
        {
            var box = new byte[16];
            Array.Copy(sBox, box, 16);

            var i = 0; /* state in this routine       */
            byte j = 0; /* state in this routine       */
            byte tt;
            byte k = 0; /* temp storage in this routine*/
            byte r = 0;
            int len = data.Length;
            if (len == 0)
            {
                return data;
            }

            for (int l = 0; l < len; l++)
            {
                i++;
                i &= 15;
                k = box[i];
                j += k;
                j &= 15;
                tt = box[j];
                box[i] = tt;
                box[j] = k;
                k += tt;
                k &= 15;
                tt = box[k];
                r = tt;

                i++;
                i &= 15;
                k = box[i];
                j += k;
                j &= 15;
                tt = box[j];
                box[i] = tt;
                box[j] = k;
                k += tt;
                k &= 15;
                tt = box[k];
                // Both nibbles are at most 15, so r never exceeds 0xFF and the addition cannot
                // wrap.
                r += (byte) (tt << 4);
                data[l] ^= r;
            }

            return data;
        }

        /// <summary>
        /// Sends AU= with the name and a newline through the encrypted nonce command, then marks
        /// the environment as needing a save once the command returns. Characters outside ASCII
        /// reach the unit as '?' because of Encoding.ASCII.
        /// </summary>
        public async Task SetUsername(MK64Device device, string username)
        {
            var payload = "AU=" + username + "\n";
            await this.SendNonceCommand(device, payload).ConfigureAwait(false);
            device.EnvironmentRequiresSave = true;
        }

        /// <summary>
        /// Same flow as SetUsername with AP=; the password is encrypted before it goes on the link.
        /// </summary>
        public async Task SetPassword(MK64Device device, string password)
        {
            var payload = "AP=" + password + "\n";
            await this.SendNonceCommand(device, payload).ConfigureAwait(false);
            device.EnvironmentRequiresSave = true;
        }

        /// <summary>
        /// The nonce request starts before the key and cipher text are computed and is awaited only
        /// when the frame is assembled, so the two overlap. The payload is the nonce byte followed
        /// by the encrypted command. PicCommand is asked for PayloadResponse.Ok and returns only a
        /// reply starting with Ok, so a normal return is true and failures surface as exceptions.
        /// </summary>
        public async Task<bool> SendNonceCommand(MK64Device device, string command)
        {
            var nonceTask = this.GetNonce(device);

            //creates key for password encryption
            var key = this.CreateKey(Encoding.ASCII.GetBytes(device.SecurityCode));
            var sBox = this.miniARCFOUR_CreateSBox(key);

            var payloadBytes = Encoding.ASCII.GetBytes(command);
            var encryptedCommand = this.miniARCFOUR_Encrypt(sBox, payloadBytes);
            var payload = new byte[encryptedCommand.Length + 1];
            payload[0] = await nonceTask.ConfigureAwait(false);
            encryptedCommand.CopyTo(payload, 1);
            var response = await this.PicCommand(device, PICCommands.NonceCommand.ToByte(), payload,
                expectedResponse: PayloadResponse.Ok).ConfigureAwait(false);

            return response[0] == PayloadResponse.Ok.ToByte();
        }

        /// <summary>
        /// Builds a 67-byte payload: the low three bytes of the address from BitConverter (low byte
        /// first on little-endian machines), then value, with the rest zero. value must fit in 64
        /// bytes, or CopyTo throws before the try is entered. Inside the try, a non-Ok reply or any
        /// exception is logged as a warning and returns false. The exchange uses FlashTimeoutMs
        /// instead of the default timeout.
        /// </summary>
        public async Task<bool> SetDeviceExternalFlash(MK64Device device, uint address, byte[] value)
        {
            var payloadBytes = new byte[67];
            for (var i = 0; i < payloadBytes.Length; i++)
            {
                payloadBytes[i] = 0;
            }

            BitConverter.GetBytes(address).Take(3).ToArray().CopyTo(payloadBytes, 0);
            value.CopyTo(payloadBytes, 3);
            var rxBuffer = Array.Empty<byte>();
            try
            {
                rxBuffer = await this.PicCommand(device, PICCommands.ExtFlashDataWrite.ToByte(), payloadBytes,
                    overrideTimeOut: FlashTimeoutMs,
                    expectedResponse: PayloadResponse.Ok).ConfigureAwait(false);

                if (rxBuffer[0] == PayloadResponse.Ok.ToByte())
                {
                    return true;
                }

                Mk64CommunicationService.Logger.WriteDeviceLog(LogLevel.Warn, "Failed to write flash memory - " + Encoding.ASCII.GetString(rxBuffer) + " - " + string.Join(" ", rxBuffer), device);
                return false;
            }
            catch (Exception ex)
            {
                Mk64CommunicationService.Logger.WriteDeviceLog(LogLevel.Warn, $"Failed to write flash memory - {ex.Message} - {Encoding.ASCII.GetString(rxBuffer)} - {string.Join(" ", rxBuffer)}", device);
                return false;
            }

        }

        public async Task<bool> PerformFirmwareUpgrade(MK64Device device, MK64FirmwareFile firmware)
        {
            return true;
        }

        /// <summary>
        /// Wraps a single payload byte and uses the defaults: standard timeout, no expected
        /// response and retries enabled.
        /// </summary>
        public async Task<byte[]> PicCommand(MK64Device device, byte command, byte payload)
        {
            var content = new byte[1];
            content[0] = payload;
            return await this.PicCommand(device, command, content).ConfigureAwait(false);
        }

        /// <summary>
        /// Frames and sends one PIC command, then reads replies until a usable packet arrives. A
        /// reply starting with ER[ throws FormatException at once, without retry. Any other
        /// failure, such as a timeout surfacing as DataException, is retried for up to three
        /// attempts in all unless retry is false; ASDSpeedFix runs and the loop pauses one second
        /// before each resend. With expectedResponse set, packets whose first byte differs are
        /// skipped within the same timeout window. Every failure is logged as an error and
        /// rethrown.
        /// </summary>
        public async Task<byte[]> PicCommand(MK64Device device, byte command, byte[] payload, int? overrideTimeOut = null,
            bool sendCommand = true, PayloadResponse? expectedResponse = null, bool retry = true)
        {
            if (device == null)
            {
                throw new ArgumentException("Device is null");
            }

            if (device.DeviceSocket == null)
            {
                throw new InvalidExpressionException("Device socket is null");
            }

            try
            {

                // Both scratch buffers are 256 bytes, so the framed command must fit in 256 bytes
                // or an index or copy exception ends the call.
                var commandBytes = new byte[256];
                int commandBytesLength = 0;

                var commandBuffer = new byte[256];
                int commandBufferLength = 0;

                // The frame starts with these three fixed bytes, then the hex ASCII length, a 0x20
                // byte, the command, security and payload bytes, and finally the checksum.
                var commandString = new byte[] { 0x54, 0x53, 0x20 };
                commandString.CopyTo(commandBuffer, commandBufferLength);
                commandBufferLength += commandString.Length;

                commandBytes[commandBytesLength++] = command;

                var security = EmbeddedDataFormatter.GetPayloadSecurityBytes(device.SecurityCode, device.MACAddress);
                security.CopyTo(commandBytes, commandBytesLength);
                commandBytesLength += security.Length;

                payload.CopyTo(commandBytes, commandBytesLength);
                commandBytesLength += payload.Length;

                var checksumData = new byte[commandBytesLength];

                for (var i = 0; i < commandBytesLength; i++)
                {
                    checksumData[i] = commandBytes[i];
                }

                // The checksum covers the command byte, security bytes and payload, not the fixed
                // prefix or the length field.
                var picCommandChecksum = Mk64CommunicationService.GetPicCommandChecksum(checksumData);

                // The length counts the checksum too. A 1-byte payload with an s-byte security
                // block gives commandBytesLength 2 + s and a length field of 3 + s.
                var hexLength = EmbeddedDataFormatter.GetHexAsciiString(commandBytesLength + 1);

                hexLength.CopyTo(commandBuffer, commandBufferLength);
                commandBufferLength += hexLength.Length;

                commandBuffer[commandBufferLength++] = 0x20;

                for (var i = 0; i < commandBytesLength; i++)
                {
                    commandBuffer[commandBufferLength++] = commandBytes[i];
                }

                commandBuffer[commandBufferLength++] = picCommandChecksum;

                commandBuffer = commandBuffer.Take(commandBufferLength).ToArray();

                for (var j = 0; j < 3; j++)
                {
                    try
                    {
                        // With sendCommand false nothing is sent, and each attempt, retries
                        // included, only waits for a reply.
                        if (sendCommand)
                        {
                            await device.DeviceSocket.SocketCommandAsync(commandBuffer, false).ConfigureAwait(false);
                        }

                        var rxBuffer = Array.Empty<byte>();
                        // Each attempt gets its own timeout, overrideTimeOut or DefaultTimeoutMs.
                        // It is measured from this point and shared by every message read in that
                        // attempt.
                        using var cts = new CancellationTokenSource();
                        cts.CancelAfter(millisecondsDelay:overrideTimeOut ?? DefaultTimeoutMs);
                        
                        var token = cts.Token;
                        // Messages that are neither an error nor a packet containing ND[S are read
                        // past until one matches or the timeout fires.
                        while (true)
                        {
                            string response;
                            try
                            {
                                var message = await device.DeviceSocket.GetMessageAsync(token: token).ConfigureAwait(false);
                                response = message.Message;
                                rxBuffer = message.Bytes;
                            }
                            catch (Exception e)
                            {
                                Mk64CommunicationService.Logger.Debug(e);
                                // A timeout or socket failure becomes DataException, which the
                                // handler below treats as retryable.
                                throw new DataException("No data was received before the timeout");
                            }

                            if (response.StartsWith("ER["))
                            {
                                throw new FormatException("Error in command " + response);
                            }

                            if (response.Contains("ND[S"))
                            {
                                int packetStart = -1;
                                int packetEnd = -1;
                                // The first header is found in the raw bytes, and the payload
                                // starts after the first space in the response text from five
                                // positions past it. The text offset is used as a byte offset, so
                                // text and bytes must line up one character per byte. If no space
                                // follows, IndexOf gives -1, packetStart becomes 0 and the check
                                // below rejects the packet.
                                for (int i = 0; i < rxBuffer.Length; i++)
                                {
                                    // Only the first "ND" is the header; data bytes 4E 44 are data.
                                    if (packetStart < 0 && i + 1 < rxBuffer.Length && rxBuffer[i] == 0x4E && rxBuffer[i + 1] == 0x44)
                                    {
                                        var rxStart = i + 5;
                                        packetStart = response.IndexOf(' ', rxStart) + 1;
                                        continue;
                                    }
                                    // packetEnd is overwritten by every later 0x5D byte, so the
                                    // last one ends the payload.
                                    if (packetStart > 0 && rxBuffer[i] == 0x5D)
                                    {
                                        packetEnd = i;
                                    }
                                }

                                if (packetStart <= 0 || packetEnd <= 0)
                                {
                                    throw new TimeoutException("Failed to receive response before timeout occured");
                                }

                                // Example: a header at byte 10 starts the search at 15. A space at
                                // 17 makes packetStart 18, and a last 0x5D at 21 yields the three
                                // bytes 18 to 20.
                                var bytes = new byte[packetEnd - packetStart];
                                for (int i = 0; i < bytes.Length; i++)
                                {
                                    bytes[i] = rxBuffer[packetStart + i];
                                }

                                if (!expectedResponse.HasValue || bytes[0] == expectedResponse.ToByte())
                                {
                                    return bytes;
                                }
                            }
                        }
                    }
                    catch (FormatException)
                    {
                        // Device error replies are not retried and go straight to the outer
                        // handler.
                        throw;
                    }
                    catch (Exception)
                    {
                        if (!retry || j == 2)
                        {
                            throw;
                        }

                        await this.ASDSpeedFix(device).ConfigureAwait(false);
                        await Task.Delay(1000);
                    }
                }

            }
            catch (Exception ex)
            {
                Mk64CommunicationService.Logger.Error(ex, "Failed to send PIC command");
                throw;
            }

            throw new TimeoutException("Failed to receive response before timeout occured");
        }

        /// <summary>
        /// Reset hold-off flag: FlagBitMask "2" at RAM address 0x24. This is apart from the EE byte
        /// at the same address that holds the mute and CTS flags.
        /// </summary>
        private static WritableParameter MK64ResetHoldOffParameter => new WritableParameter
        {
            Address = 0x24,
            MemoryType = "RAM",
            FlagBitMask = "2"
        };

        /// <summary>
        /// Indication that device is set to switch to alternate sip server or already on it
        /// </summary>
        public async Task<bool> IsAlternateSipServer(MK64Device device)
        {
            // True only when the server set over ASD equals the PIC's stored alternate server and
            // differs from its stored main server. Any missing parameter, or an empty set server,
            // gives false. Example: set b, alternate b and main a return true, while main b
            // returns false. Each matched parameter must hold at least one entry, since First is
            // used.
            if (device.Parameters is null)
            {
                return false;
            }

            var alternateServerParameter = device.Parameters.FirstOrDefault(predicate:x => x.FullyQualifiedName == "SIP.EE.Alternate.Server");
            var setServerParameter = device.Parameters.FirstOrDefault(predicate:x => x.FullyQualifiedName == "SIP.Server");
            if (alternateServerParameter is null || setServerParameter is null)
            {
                return false;
            }
            
            var currentSetServer = await this.GetASDCommand(device, setServerParameter.Parameters.First().ASDCommand)
                .ConfigureAwait(false);
            if (string.IsNullOrEmpty(currentSetServer))
            {
                return false;
            }
            
            var picAltSipServer = await this.GetAsciiParameter(device, alternateServerParameter.Parameters.First(), false)
                .ConfigureAwait(false);
            if (currentSetServer != picAltSipServer)
            {
                return false;
            }

            var picSipServerParameter = device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == "SIP.EE.Server");
            if (picSipServerParameter is null)
            {
                return false;
            }

            var picSipServer = await this.GetAsciiParameter(device, picSipServerParameter.Parameters.First(), false)
                .ConfigureAwait(false);
            
            return currentSetServer != picSipServer;
        }
        
        /// <summary>
        /// Switch to the primary SIP server the device is configured to use within the app parameters
        /// </summary>
        public async Task SwitchToMainSipServer(MK64Device device)
        {
            // Copies the PIC's stored main server into the ASD server when they differ. If the
            // device has an ASD proxy but no PIC proxy parameter, the proxy gets that server too.
            // Then the PIC proxy is copied into the ASD proxy when both exist and differ. If
            // neither pair exists, it throws InvalidOperationException having changed nothing.
            var setServerParameter = device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == "SIP.Server");
            var setProxyParameter = device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == "SIP.Proxy");
            var picSipServerParameter = device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == "SIP.EE.Server");
            var picSipProxyParameter = device.Parameters.FirstOrDefault(x => x.FullyQualifiedName == "SIP.EE.Proxy");

            bool isSwitchingSupported = false;
            if (setServerParameter is not null && picSipServerParameter is not null)
            {
                isSwitchingSupported = true;
                var currentSetServer = await this.GetASDCommand(device, setServerParameter.Parameters.First().ASDCommand)
                    .ConfigureAwait(false);
                var picSetServer = await this.GetAsciiParameter(device, picSipServerParameter.Parameters.First(), false)
                    .ConfigureAwait(false);
                if (currentSetServer != picSetServer)
                {
                    await this.SetAsciiParameter(device, setServerParameter.Parameters.First(), picSetServer)
                        .ConfigureAwait(false);
                    if (setProxyParameter is not null && picSipProxyParameter is null)
                    {
                        //No PIC proxy detected
                        //Use set server instead
                        await this.SetAsciiParameter(device, setProxyParameter.Parameters.First(), picSetServer)
                            .ConfigureAwait(false);
                    }
                }
            }

            if (setProxyParameter is not null && picSipProxyParameter is not null)
            {
                isSwitchingSupported = true;
                var currentSetProxy = await this.GetASDCommand(device, setProxyParameter.Parameters.First().ASDCommand)
                    .ConfigureAwait(false);
                var picSetProxy = await this.GetAsciiParameter(device, picSipProxyParameter.Parameters.First(), false)
                    .ConfigureAwait(false);
                if (currentSetProxy != picSetProxy)
                {
                    await this.SetAsciiParameter(device, setProxyParameter.Parameters.First(), picSetProxy)
                        .ConfigureAwait(false);
                }
            }

            if (!isSwitchingSupported)
            {
                throw new InvalidOperationException("Switching to alternate SIP server is not supported");
            }
        }

        /// <summary>
        /// Sends command to reset the unit
        /// </summary>
        public async Task UnitReset(MK64Device mk64Device)
        {
            if (mk64Device == null)
            {
                throw new NullReferenceException("Device is null");
            }

            // The EE write is awaited before ASD command GB with 40 is sent, so an exception from
            // the write means GB is never sent.
            await this.SetDeviceInternalEE(mk64Device, 0xFF, 0).ConfigureAwait(false);
            await this.SetASDCommand(mk64Device, "GB", "40").ConfigureAwait(false);
        }

        /// <summary>
        /// Probes by reading external flash address 0. Any exception is logged as a warning and
        /// reported as false rather than thrown.
        /// </summary>
        public async Task<bool> IsFlashEnabled(MK64Device mk64Device)
        {
            try
            {
                await this.GetDeviceExternalFlash(mk64Device, 0x00).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                Mk64CommunicationService.Logger.WriteDeviceLog(LogLevel.Warn, "Failed to read flash " + ex.Message, mk64Device);
                return false;
            }
        }


        public async Task<int> GetCardNumber(MK64Device mk64Device)
        {
            // The card number takes RAM 0x03A4 as the high byte and 0x03A5 as the low byte: 0x12
            // and 0x34 give 0x1234, which is 4660.
            var cardLow = await this.GetDeviceRAM(mk64Device, 0x03A5).ConfigureAwait(false);
            var hiCard = await this.GetDeviceRAM(mk64Device, 0x03A4).ConfigureAwait(false);
            return (hiCard << 8) | cardLow;
        }

        public async Task<int> GetFacilityCode(MK64Device mk64Device)
        {
            // The facility code is the single RAM byte at 0x03A3.
            return await this.GetDeviceRAM(mk64Device, 0x03A3).ConfigureAwait(false);
        }
    }
}
