using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NLog;
using RenneZa.Device.Common;

namespace RenneZa.Device.MK64
{
  public partial class Mk64CommunicationService : IMk64CommunicationService
  {
    private static readonly Logger Logger = LogManager.GetLogger("Mk64CommunicationService");

    private static void ApplyEnumerationParameters(IAppParameter param, MK64Device device)
    {
      // Only the first enum option's value list is used. Any parameter that lacks options, values
      // or sub-parameters leaves the cache untouched.
      if (param.EnumOption?.Options == null || param.EnumOption.Options.Count == 0) return;

      var enumValues = param.EnumOption.Options[0].Values;
      if (enumValues == null || enumValues.Length == 0) return;

      var subParams = param.Parameters;
      if (subParams == null) return;

      // Pre-build and validate all cache entries before modifying the cache
      var cacheUpdates = new List<(string key, byte value)>();

      // Values and sub-parameters are paired by position. Any extras on the longer side are
      // ignored.
      for (var i = 0; i < Math.Min(enumValues.Length, subParams.Count); i++)
      {
        var subParam = subParams[i];
        if (subParam.Address.HasValue)
        {
          // Values that do not parse skip just that sub-parameter and do not abort the whole
          // operation.
          var parsedValue = NumberHelper.ConvertHexOrBinaryToInteger(enumValues[i]);
          if (parsedValue != null)
          {
            // Multi-byte blocks are split little-endian across consecutive addresses. Example:
            // 0x1234 with block size 2 writes 0x34 at Address and 0x12 at Address+1.
            var blockSize = subParam.MemoryBlockSize ?? 1;
            for (var j = 0; j < blockSize; j++)
            {
              var bitShift = j * 8;
              var byteValue = (byte)((parsedValue.Value >> bitShift) & 0xFF);
              var paramAddress = (uint)(subParam.Address.Value + j);
              var paramKey = device.GetCacheFormatString(paramAddress, subParam.MemoryDataType);

              // Only add keys that are not yet cached
              if (!device.PICParameterCache.ContainsKey(paramKey))
              {
                cacheUpdates.Add((paramKey, byteValue));
              }
              else
              {
                // Key already cached - abort entire operation to prevent partial state
                return;
              }
            }
          }
        }
      }

      // All keys validated, now safely update cache
      foreach (var (key, value) in cacheUpdates)
      {
        // This point is reached only when none of the keys were already present, so existing
        // cached values are never overwritten here.
        device.PICParameterCache[key] = value;
      }
    }

    private string ParseEventLogDoorStatus(byte entryTypeByte)
    {
      var doorStatus = "";
      // Bit 0x40 selects door 1 and bit 0x80 selects door 2. Bits 0x10 and 0x20 give each door's
      // activated state.
      if ((entryTypeByte & 0x40) > 0)
      {
        doorStatus = ((entryTypeByte & 0x10) > 0) ? "1 Activated" : "1 Deactivated";
      }
      // This is true only when both 0x40 and 0x80 are set, so the separator is added only for a
      // two-door entry.
      if (((entryTypeByte & 0xC0) ^ 0xC0) == 0)
      {
        doorStatus += " + ";
      }
      if ((entryTypeByte & 0x80) > 0)
      {
        if ((entryTypeByte & 0x20) > 0)
        {
          // When both doors share the same state the text is merged. For example, "1 Activated + "
          // followed by door 2 activated becomes "1 + 2 Activated".
          doorStatus = (doorStatus == "1 Activated + ") ? "1 + 2 Activated" : doorStatus + "2 Activated";
        }
        else
        {
          doorStatus = (doorStatus == "1 Deactivated + ") ? "1 + 2 Deactivated" : doorStatus + "2 Deactivated";
        }
      }
      // Callers receive null, never an empty string, when neither door bit is set.
      return !string.IsNullOrEmpty(doorStatus) ? doorStatus : null;
    }

    private string ParseEventLogSpeedDialInfo(byte data6, string[] speedDialNames, string productType, byte productCode, ref string logType)
    {
      // 0xFF and 0xFE are markers rather than speed-dial numbers. Both also rewrite the caller's
      // logType through the ref parameter.
      if (data6 == 0xFF)
      {
        logType = "Inbound " + logType;
        return "Inbound";
      }

      if (data6 == 0xFE)
      {
        // The hook state is derived from whether the existing log type text contains "End".
        var hookState = logType.Contains("End") ? "On-Hook" : "Off-Hook";
        logType = logType + " " + hookState;
        return hookState;
      }

      var speedDialIndex = data6.ToString();
      var adjustedIndex = data6;

      // For this product and version, values 10 to 12 are shown as keypad 0, * and #. The name
      // lookup is shifted down by one so that dial 1 maps to name slot 0.
      if (productType == "K17IP" && productCode == 2)
      {
        if (speedDialIndex == "10") speedDialIndex = "0";
        if (speedDialIndex == "11") speedDialIndex = "*";
        if (speedDialIndex == "12") speedDialIndex = "#";
        if (adjustedIndex > 0) adjustedIndex--;
      }

      // Out-of-range indices and blank names fall back to the bare index text.
      if (adjustedIndex < speedDialNames.Length && !string.IsNullOrEmpty(speedDialNames[adjustedIndex]))
      {
        return speedDialIndex + " - " + speedDialNames[adjustedIndex];
      }
      return speedDialIndex;
    }

    private string ParseEventLogRelayAction(byte entryTypeByte, byte data7)
    {
      var relayInfo = "";
      // The door bits 0x40 and 0x80 select the relays. Within data7, the low nibble describes
      // relay 1's mode and the high nibble describes relay 2's. The first matching bit wins.
      if ((entryTypeByte & 0x40) > 0)
      {
        if ((data7 & 0x01) > 0) relayInfo = "1 Un-Latched";
        else if ((data7 & 0x02) > 0) relayInfo = "1 Latched";
        else if ((data7 & 0x04) > 0) relayInfo = "1 Momentary";
      }
      if (((entryTypeByte & 0xC0) ^ 0xC0) == 0)
      {
        relayInfo += " + ";
      }
      if ((entryTypeByte & 0x80) > 0)
      {
        if ((data7 & 0x10) > 0)
          relayInfo = (relayInfo == "1 Un-Latched + ") ? "1 + 2 Un-Latched" : relayInfo + "2 Un-Latched";
        else if ((data7 & 0x20) > 0)
          relayInfo = (relayInfo == "1 Latched + ") ? "1 + 2 Latched" : relayInfo + "2 Latched";
        else if ((data7 & 0x40) > 0)
          relayInfo = (relayInfo == "1 Momentary + ") ? "1 + 2 Momentary" : relayInfo + "2 Momentary";
      }
      // Unlike the door status, an empty string is returned here rather than null.
      return relayInfo;
    }

    private string ParseErrorEventLogEntry(byte[] data)
    {
      // Only the top three bits classify the error, checked in order 0x80, 0x40, 0x20. The first
      // set bit decides the type.
      var errorTypeBits = (byte)(data[4] & 0xE0);
      if ((errorTypeBits & 0x80) > 0)
      {
        var digits = ExtractEventLogBcdDigits(data, 5, 7);
        return "Error - Keyless " + digits;
      }
      if ((errorTypeBits & 0x40) > 0)
      {
        // The card number is big-endian across data[5] and data[6]. Example: 0x01, 0x02 gives 258.
        var cardNum = (data[5] * 256) + data[6];
        return $"Error - Card {cardNum}";
      }
      if ((errorTypeBits & 0x20) > 0)
      {
        var digits = ExtractEventLogBcdDigits(data, 5, 7);
        // After BCD extraction, nibble values 10 to 12 appear as ':', ';' and '<', and these are
        // mapped to keypad 0, * and #.
        digits = digits.Replace(":", "0").Replace(";", "*").Replace("<", "#");
        return "Error - Dial " + digits;
      }
      return "Error - Unknown";
    }

    private string ExtractEventLogBcdDigits(byte[] data, int startIndex, int endIndex)
    {
      var sb = new StringBuilder();
      // Both bounds are inclusive. Each byte yields two characters, high nibble first, so a range
      // of 5 to 7 reads 6 digits.
      for (var i = startIndex; i <= endIndex; i++)
      {
        var firstDigit = (char)((data[i] >> 4) + 0x30);
        var secondDigit = (char)((data[i] & 0x0F) + 0x30);
        sb.Append(firstDigit);
        sb.Append(secondDigit);
      }
      // Zero nibbles are treated as padding and dropped. A nibble of 10 shows as ':' and is then
      // turned into a real '0'. Example: 0x0A 0x12 gives "012".
      return sb.ToString().Replace("0", "").Replace(":", "0");
    }

    private bool IsEmptyEventLogEntry(EventLog entry)
    {
      return entry.Timestamp == DateTime.MinValue && string.IsNullOrEmpty(entry.LogType);
    }

    public async Task<DeviceStatus> Disconnect(MK64Device device, bool clearFlags = true)
    {
      if (device == null)
      {
        // Callers should expect this specific exception type for a null device.
        throw new NullReferenceException("Device is null");
      }

      try
      {
        // The hold-off flag and the "Q" command are sent only on an authenticated session.
        // RebootDevice passes false so that it does not talk to a unit that is already rebooting.
        if (clearFlags)
        {
          if (device.IsPicAuthenticated)
          {
            await SetMK64ResetHoldOff(device, false).ConfigureAwait(false);
            await device.DeviceSocket.SocketAsciiCommandAsync("Q", true).ConfigureAwait(false);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Exception turning off hold off parameter " + device.IPAddress);
      }
      finally
      {
        // The session is marked unauthenticated even when the flag commands throw, so the socket
        // teardown below always runs on a consistent state.
        device.IsPicAuthenticated = false;
      }

      try
      {
        device.DeviceSocket?.Dispose();
        device.DeviceSocket = null;
        Logger.WriteDeviceLog(LogLevel.Info, $"Device {device.DisplayName} disconnected", device);
        return DeviceStatus.Disconnected;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Exception while disconnecting device " + device?.IPAddress);
        return DeviceStatus.Error;
      }
    }

    public async Task RebootPIC(MK64Device device)
    {
      // Because && binds tighter than ||, the K1906 and K1902 check runs without the null guard. A
      // null device therefore throws here.
      var rebootByEE = device != null && device.FirmwareName == "K17IP" && device.ProductCode == 1 ||
                       device.FirmwareName is "K1906" or "K1902";

      if (rebootByEE)
      {
        await SetDeviceInternalEE(device, 204, 0).ConfigureAwait(false);
      }
      else
      {
        // Units outside this group are always sent "CE". Units inside it are first queried with
        // "SP", and the reply decides what happens next.
        if (device.FirmwareName is not ("4TBIP" or "4TBIN" or "E16PG"))
        {
          await GetASDCommand(device, "CE").ConfigureAwait(false);
        }
        else
        {
          var speakResponse = await GetASDCommand(device, "SP").ConfigureAwait(false);
          // A speak reply that does not start with the disabled text, on anything other than 4TBIP
          // below 2.9, sends no extra command before GB and GC.
          if (speakResponse.StartsWith("RXPG: DISABLED"))
          {
            await GetASDCommand(device, "CE").ConfigureAwait(false);
          }
          else if (device != null && device.FirmwareName == "4TBIP" &&
                   device.FirmwareVersionDecimal is { } version && version < 2.9m)
          {
            await GetASDCommand(device, "PL").ConfigureAwait(false);
          }
        }

        await SetASDCommand(device, "GB", "40").ConfigureAwait(false);
        await SetASDCommand(device, "GC", "40").ConfigureAwait(false);
      }
    }

    public async Task<DeviceStatus> RebootDevice(MK64Device device)
    {
      try
      {
        await SetASDCommand(device, "GB", "40").ConfigureAwait(false);
        // Environment settings are saved only when flagged, and this happens before "MR" is sent.
        if (device.EnvironmentRequiresSave)
        {
          await SetASDCommand(device, "ME", "1").ConfigureAwait(false);
        }
        await SetASDCommand(device, "MR", "1").ConfigureAwait(false);
        // false skips the hold-off reset and "Q", because the unit is already rebooting. The
        // socket is still disposed.
        await Disconnect(device, false).ConfigureAwait(false);
        return DeviceStatus.Rebooting;
      }
      catch (Exception)
      {
        // Any failure, including one during disconnect, is reported as Error and is not rethrown.
        return DeviceStatus.Error;
      }
    }

    public bool IsDeviceFamily(IDevice device)
    {
      return device.Family is "VIK01" or "VIK02" or "PIP";
    }

    #region BLE Transport Layer

    /// <summary>
    /// Escapes BLE payload bytes according to the PIC escape protocol.
    /// </summary>
    /// <param name="data">Raw bytes to escape</param>
    /// <returns>Escaped bytes ready for transmission</returns>
    private static byte[] EscapeBLEBytes(byte[] data)
    {
      var escapedBytes = new List<byte>();
      foreach (var b in data)
      {
        // Each 0 or 27 byte is preceded by a 27 escape byte. Example: {0x05, 0x00} becomes {0x05,
        // 0x1B, 0x00}.
        if (b == 0 || b == 27)
        {
          escapedBytes.Add(27);
        }
        escapedBytes.Add(b);
      }
      return escapedBytes.ToArray();
    }

    /// <summary>
    /// Calculates the BLE checksum as the 2's complement sum of all escaped payload bytes.
    /// </summary>
    /// <param name="escapedBytes">Escaped payload bytes</param>
    /// <returns>Checksum byte</returns>
    private static byte CalculateBLEChecksum(byte[] escapedBytes)
    {
      var sum = 0;
      foreach (var b in escapedBytes)
      {
        sum += b;
      }
      // The sum runs over the escaped bytes, so escape bytes count toward it. The int is truncated
      // to one byte. Example: a sum of 0x105 gives 0xFB, so payload plus checksum sums to 0 mod
      // 256.
      return (byte)(0x100 - sum);
    }

    /// <summary>
    /// Builds a complete BLE command payload with escaping and checksum.
    /// </summary>
    /// <param name="bleCommand">BLE command to execute</param>
    /// <param name="data">Optional data bytes to include</param>
    /// <returns>Complete escaped command ready for transmission</returns>
    private static byte[] BuildBLECommand(BLECommand bleCommand, byte[] data)
    {
      var commandBytes = new List<byte> { bleCommand.ToByte() };
      if (data is { Length: > 0 })
      {
        commandBytes.AddRange(data);
      }

      var escapedBytes = EscapeBLEBytes(commandBytes.ToArray());
      var checksum = CalculateBLEChecksum(escapedBytes);
      // The checksum byte is appended after escaping and is never escaped itself.
      var payload = new List<byte>(escapedBytes) { checksum };

      return payload.ToArray();
    }

    /// <summary>
    /// Executes a BLE command and handles the response.
    /// All BLE commands use ASCII mode with 0xEF wrapper.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="command">BLE command to execute</param>
    /// <param name="data">Optional command data</param>
    /// <param name="expectedResponse">Expected response type</param>
    /// <param name="validatePayload">Whether to validate the response payload matches expected type</param>
    /// <returns>Raw response bytes after command byte (excluding ASCII wrapper)</returns>
    private async Task<byte[]> ExecuteBLECommand(MK64Device device, BLECommand command, byte[] data,
      BLEGenericResponse expectedResponse, bool validatePayload = true)
    {
      // Enforce 200ms delay between BLE commands
      var timeSinceLastCommand = DateTime.Now - device.LastBLECommandTime;
      // The gap is measured from the end of the previous command. LastBLECommandTime is set only
      // after a reply, so a command that throws does not update it.
      var delayNeeded = TimeSpan.FromMilliseconds(200);
      if (timeSinceLastCommand < delayNeeded)
      {
        await Task.Delay(delayNeeded - timeSinceLastCommand).ConfigureAwait(false);
      }

      var bleCommand = BuildBLECommand(command, data);
      var response = await PicCommand(device, PICCommands.BLEPassthrough.ToByte(), bleCommand, null, true, validatePayload ? PayloadResponse.BLEResponse : null).ConfigureAwait(false);
      device.LastBLECommandTime = DateTime.Now;

      if (!validatePayload)
        return response;

      if (response.Length < 2)
      {
        throw new Exception($"BLE response too short: expected at least 2 bytes, got {response.Length}");
      }

      ValidateBLEResponse(response[1], expectedResponse);

      // Return only the response data after the ASCII wrapper and command echo byte
      return response.Skip(2).ToArray();
    }

    /// <summary>
    /// Validates that a byte response matches the expected BLE response type.
    /// Throws BLEMismatchResponseException if the response type doesn't match.
    /// </summary>
    /// <param name="response">Response byte to validate</param>
    /// <param name="expectedResponse">Expected response type</param>
    private void ValidateBLEResponse(byte response, BLEGenericResponse expectedResponse)
    {
      if (response != expectedResponse.ToByte())
      {
        // An unrecognised response byte maps to the enum's default value in the exception.
        var actualResponse = Enum.GetValues<BLEGenericResponse>().FirstOrDefault(x => x.ToByte() == response);
        throw new BLEMismatchResponseException(actualResponse, expectedResponse);
      }
    }

    /// <summary>
    /// Starts BLE pairing mode for the specified timeout period.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="timeoutSeconds">Pairing timeout in seconds (10-180)</param>
    /// <returns>True if command succeeded</returns>
    public async Task<bool> BLEStartPairing(MK64Device device, ushort timeoutSeconds)
    {
      // The timeout is sent as two bytes, big-endian.
      if (timeoutSeconds < 10 || timeoutSeconds > 180)
      {
        throw new ArgumentException("Pairing timeout must be between 10 and 180 seconds", nameof(timeoutSeconds));
      }

      var data = new byte[]
      {
        (byte)(timeoutSeconds >> 8),
        (byte)(timeoutSeconds & 0xFF)
      };
      await ExecuteBLECommand(device, BLECommand.StartPairing, data, BLEGenericResponse.Ok).ConfigureAwait(false);
      return true;
    }

    /// <summary>
    /// Stops BLE pairing mode.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <returns>True if command succeeded</returns>
    public async Task<bool> BLEStopPairing(MK64Device device)
    {
      // Stop-pairing replies are not checked, and this method always returns true unless the
      // transport throws.
      await ExecuteBLECommand(device, BLECommand.StopPairing, [], BLEGenericResponse.Ok, false).ConfigureAwait(false);
      return true;
    }

    /// <summary>
    /// Resets the BLE paired devices database.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <returns>Response bytes of the command</returns>
    public async Task<byte[]> BLEReset(MK64Device device)
    {
      // 0xAA 0x55 is sent as a confirmation prefix. The same pair guards the bond-removal
      // commands.
      return await ExecuteBLECommand(device, BLECommand.Reset, new byte[] { 0xAA, 0x55 }, BLEGenericResponse.Ok).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the current BLE pairing status.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <returns>Current pairing status</returns>
    public async Task<string> BLEGetPairingStatus(MK64Device device)
    {
      await ExecuteBLECommand(device, BLECommand.GetPairingStatus, Array.Empty<byte>(), BLEGenericResponse.Text, false).ConfigureAwait(false);
      // The status text arrives as a separate socket message after the command. If no message
      // arrives within 2000 ms, GetMessageAsync decides the outcome.
      var responseMessage = await device.DeviceSocket.GetMessageAsync(2000);
      return responseMessage.Message;
    }

    /// <summary>
    /// Gets the bonded device MAC address at the specified index.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="index">Bonded device index (1-4)</param>
    /// <returns>MAC address bytes (6 bytes)</returns>
    public async Task<byte[]> BLEGetBondedDevice(MK64Device device, byte index)
    {
      // Only indices 1 to 4 are accepted, even though the message text says 1-5.
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-5", nameof(index));
      }

      var response = await ExecuteBLECommand(device, BLECommand.GetBondedDevice, [index], BLEGenericResponse.Data).ConfigureAwait(false);
      if (response.Length != 6)
        throw new Exception($"BLE response should be 6 bytes - Actual: {response.Length}");

      return response;
    }

    /// <summary>
    /// Gets the count of bonded devices.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <returns>Number of bonded devices</returns>
    public async Task<int> BLEGetBondedDevicesCount(MK64Device device)
    {
      var response = await ExecuteBLECommand(device, BLECommand.GetBondedDevicesCount, [], BLEGenericResponse.Data).ConfigureAwait(false);
      // An empty data reply is reported as zero bonds.
      return response.Length >= 1 ? response[0] : 0;
    }

    private async Task<byte[]> BLEGetCheckinTime(MK64Device device, byte index)
    {
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-5", nameof(index));
      }
      return await ExecuteBLECommand(device, BLECommand.GetCheckinTime, [index], BLEGenericResponse.Data).ConfigureAwait(false);
    }

    private async Task<byte[]> BLEGetVoltage(MK64Device device, byte index)
    {
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-5", nameof(index));
      }
      return await ExecuteBLECommand(device, BLECommand.GetVoltage, [index], BLEGenericResponse.Data).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the version of the remote at the specified index.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="index">Bonded device index (1-4)</param>
    /// <returns>Version bytes for the remote</returns>
    public async Task<byte[]> BLEGetRemoteVersion(MK64Device device, byte index)
    {
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-5", nameof(index));
      }
      return await ExecuteBLECommand(device, BLECommand.GetRemoteVersion, [index], BLEGenericResponse.Data).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the last buttons of the remote at the specified index.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="index">Bonded device index (1-4)</param>
    /// <returns>Last button data</returns>
    public async Task<byte[]> BLEGetLastButtons(MK64Device device, byte index)
    {
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-5", nameof(index));
      }
      return await ExecuteBLECommand(device, BLECommand.GetLastButtons, [index], BLEGenericResponse.Data).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes all bonded remotes from the device.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <returns>True if operation succeeded</returns>
    public async Task<bool> BLERemoveAllBonds(MK64Device device)
    {
      await ExecuteBLECommand(device, BLECommand.RemoveAllBonds, [0xAA, 0x55], BLEGenericResponse.Ok).ConfigureAwait(false);
      return true;
    }

    /// <summary>
    /// Removes a specific bonded remote from the device.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="index">Bonded device index (1-4)</param>
    /// <returns>True if operation succeeded</returns>
    public async Task<bool> BLERemoveBond(MK64Device device, byte index)
    {
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-5", nameof(index));
      }

      await ExecuteBLECommand(device, BLECommand.RemoveBond, [0xAA, 0x55, index], BLEGenericResponse.Ok).ConfigureAwait(false);
      return true;
    }

    /// <summary>
    /// Gets paired remotes from the device.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <returns>List of paired remote information</returns>
    public async Task<List<PairedRemote>> BLEGetAllPairedRemotes(MK64Device device)
    {
      var pairedRemotes = new List<PairedRemote>();
      var pairedDevicesCount = await BLEGetBondedDevicesCount(device).ConfigureAwait(false);

      // Early exit if no paired devices to avoid unnecessary BLE queries
      if (pairedDevicesCount == 0)
      {
        return pairedRemotes;
      }

      // Iterate remote indices 1-4 and collect the paired ones
      for (byte i = 1; i < 5; i++)
      {
        var remote = await BLEGetPairedRemoteByIndex(device, i).ConfigureAwait(false);
        if (remote != null)
        {
          pairedRemotes.Add(remote);
        }
      }

      return pairedRemotes;
    }

    /// <summary>
    /// Gets a paired remote at the specified index.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="index">Remote index (1-4)</param>
    /// <returns>Paired remote information or null if not found</returns>
    public async Task<PairedRemote> BLEGetPairedRemoteByIndex(MK64Device device, byte index)
    {
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-5", nameof(index));
      }

      try
      {
        var response = await BLEGetBondedDevice(device, index).ConfigureAwait(false);

        // If response is empty (all zeros), no remote at this index
        if (response == null || response.All(b => b == 0))
        {
          return null;
        }

        return new PairedRemote
        {
          Index = index,
          MacAddress = BLEFormatMacAddress(response),
          IsPaired = true
        };
      }
      catch (BLEMismatchResponseException)
      {
        // Re-throw BLE-specific exceptions (MCU Late, etc.) to allow proper error handling and retry logic
        throw;
      }
      catch (Exception ex)
      {
        // Log and rethrow generic/unknown errors
        Logger.Error(ex, $"Failed to get paired remote at index {index} - {ex.Message}");
        throw new Exception($"Failed to get paired remote at index {index} - {ex.Message}");
      }
    }

    /// <summary>
    /// Gets the MAC address for a specific remote by index.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="index">Remote index (1-4)</param>
    /// <returns>Formatted MAC address string (XX:XX:XX:XX:XX:XX) or null if unavailable</returns>
    public async Task<string> BLEGetRemoteMacAddress(MK64Device device, byte index)
    {
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-4", nameof(index));
      }

      try
      {
        var response = await BLEGetBondedDevice(device, index).ConfigureAwait(false);

        // If response is empty (all zeros), no remote at this index
        if (response == null || response.All(b => b == 0))
        {
          return null;
        }

        return BLEFormatMacAddress(response);
      }
      catch (BLEMismatchResponseException)
      {
        // Re-throw BLE-specific exceptions (MCU Late, etc.) to allow proper error handling and retry logic
        throw;
      }
      catch (Exception ex)
      {
        // Log and rethrow generic/unknown errors
        Logger.Error(ex, $"Failed to get MAC address for remote at index {index} - {ex.Message}");
        throw new Exception($"Failed to get MAC address for remote at index {index} - {ex.Message}");
      }
    }

    /// <summary>
    /// Gets battery information for a remote by index.
    /// Combines voltage response and provides calculated voltage from raw ADC.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="index">Remote index (1-4)</param>
    /// <returns>Battery information with voltage and status, or null if unavailable</returns>
    public async Task<RemoteBatteryInfo?> BLEGetRemoteBatteryInfo(MK64Device device, byte index)
    {
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-4", nameof(index));
      }

      try
      {
        var response = await BLEGetVoltage(device, index).ConfigureAwait(false);
        // A reply shorter than two bytes is reported as null, not as an error.
        if (response.Length < 2)
        {
          return null;
        }

        // Response is 2 bytes: raw ADC value (big-endian)
        var rawValue = (ushort)(response[1] | (response[0] << 8));

        return new RemoteBatteryInfo
        {
          Voltage = BLEConvertRawVoltageToBatteryVoltage(rawValue),
          RawVoltage = rawValue,
          Status = BLEDetermineBatteryStatus(rawValue)
        };
      }
      catch (BLEMismatchResponseException)
      {
        // Re-throw BLE-specific exceptions (MCU Late, etc.) to allow proper error handling and retry logic
        throw;
      }
      catch (Exception ex)
      {
        // Log and rethrow generic/unknown errors
        Logger.Error(ex, $"Failed to get battery info for remote at index {index} - {ex.Message}");
        throw new Exception($"Failed to get battery info for remote at index {index} - {ex.Message}");
      }
    }

    /// <summary>
    /// Gets last-used timestamp for a remote by index.
    /// Returns both the DateTime of last check-in and the raw milliseconds value.
    /// </summary>
    /// <param name="device">Target MK64 device</param>
    /// <param name="index">Remote index (1-4)</param>
    /// <returns>Last-used information with timestamp and milliseconds, or null if unavailable</returns>
    public async Task<RemoteLastUsedInfo?> BLEGetRemoteLastUsed(MK64Device device, byte index)
    {
      if (index > 4 || index == 0)
      {
        throw new ArgumentException("Remote index must be 1-4", nameof(index));
      }

      try
      {
        var response = await BLEGetCheckinTime(device, index).ConfigureAwait(false);
        if (response.Length < 4)
        {
          return null;
        }

        // Response is 4 bytes big-endian milliseconds since last check-in
        var millisecondsSinceCheckin = BitConverter.ToUInt32(response.Reverse().ToArray(), 0);
        DateTime? lastUsed = null;

        // Convert milliseconds to DateTime only if valid
        if (millisecondsSinceCheckin > 0 && millisecondsSinceCheckin < UInt32.MaxValue)
        {
          // The timestamp is local time measured from when the reply was received, not from when
          // the device took its reading.
          lastUsed = DateTime.Now.AddMilliseconds(-millisecondsSinceCheckin);
        }

        return new RemoteLastUsedInfo
        {
          LastUsed = lastUsed,
          MillisecondsSinceLastCheckIn = millisecondsSinceCheckin
        };
      }
      catch (BLEMismatchResponseException)
      {
        // Re-throw BLE-specific exceptions (MCU Late, etc.) to allow proper error handling and retry logic
        throw;
      }
      catch (Exception ex)
      {
        // Log and rethrow generic/unknown errors
        Logger.Error(ex, $"Failed to get last used info for remote at index {index} - {ex.Message}");
        throw new Exception($"Failed to get last used info for remote at index {index} - {ex.Message}");
      }
    }

    /// <summary>
    /// Helper method to format MAC address from byte array to String format
    /// </summary>
    /// <param name="macBytes">MAC address bytes in little-endian format</param>
    /// <returns>Formatted MAC address string (XX:XX:XX:XX:XX:XX)</returns>
    private static string BLEFormatMacAddress(byte[] macBytes)
    {
      if (macBytes == null || macBytes.Length != 6)
      {
        // Any length other than 6 yields an empty string rather than throwing.
        return string.Empty;
      }

      // PDF shows MAC address is sent reversed (little-endian), so reverse it back
      var reversedBytes = macBytes.Reverse().ToArray();


      return string.Join(":", reversedBytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Converts raw voltage ADC value to battery voltage.
    /// Range: 0-907 representing 0-3.22V
    /// </summary>
    /// <param name="rawValue">Raw ADC value from remote</param>
    /// <returns>Converted battery voltage in volts</returns>
    private static double BLEConvertRawVoltageToBatteryVoltage(ushort rawValue)
    {
      // Discrete voltage levels per PDF:
      // 907 = 3.22V, 878 = 3.15V, 850 = 3.0V, 822 = 2.9V, 793 = 2.8V,
      // 765 = 2.7V, 737 = 2.6V, 708 = 2.5V, 680 = 2.4V, 0 = 0V

      return rawValue switch
      {
        >= 907 => 3.2,
        >= 878 => 3.1,
        >= 850 => 3.0,
        >= 822 => 2.9,
        >= 793 => 2.8,
        >= 765 => 2.7,
        >= 737 => 2.6,
        >= 708 => 2.5,
        >= 680 => 2.4,
        0 => 0.0,
        _ => 2.3
      };
    }

    /// <summary>
    /// Determines battery status based on raw voltage reading.
    /// </summary>
    private static BatteryStatus BLEDetermineBatteryStatus(ushort rawValue)
    {
      // Exactly 0 means NoData. Any nonzero reading below 680 means Critical.
      return rawValue switch
      {
        >= 737 => BatteryStatus.Good,     // >= 2.6V
        >= 680 => BatteryStatus.Low,      // 2.4V - 2.5V
        0 => BatteryStatus.NoData,         // 0V (powered by reader)
        _ => BatteryStatus.Critical       // < 2.4V
      };
    }

    #endregion BLE Transport Layer

    /// <summary>
    /// Calculates inbound and outgoing priority values using the skipping pattern.
    /// DIP switch priorities determine which timeslot numbers are selected for communication.
    /// </summary>
    /// <param name="inboundUserIndex">User's inbound DIP switch index (0-11)</param>
    /// <param name="outboundUserIndex">User's outbound DIP switch index (0-11), only used if hasOutgoingParameter is true</param>
    /// <param name="hasOutgoingParameter">Whether the parameter map has PRIORITY_OUT</param>
    /// <param name="totalPriorities">Total number of priority slots available (default 12)</param>
    /// <returns>Tuple of (inbound device byte value, outgoing device byte value, updated user priority list for recalculation)</returns>
    public static (byte inbound, byte outgoing, List<byte> updatedPriorities)
      CalculateInterleavedPriorities(int inboundUserIndex, int outboundUserIndex, bool hasOutgoingParameter, int totalPriorities = 12)
    {
      // Create list of available priority indices (1-12 default, or 0-11 for device indexing)
      // Start with 1-indexed for device timeslot numbers
      var availableIndices = Enumerable.Range(1, totalPriorities).Select(x => (byte)x).ToList();

      // Validate indices are within bounds
      var inboundIdx = Math.Min(inboundUserIndex, availableIndices.Count - 1);
      var outgoingIdx = Math.Min(outboundUserIndex, availableIndices.Count - 1);

      // If Outgoing capable device and indices conflict, increment inbound to avoid overlap
      if (hasOutgoingParameter && inboundIdx >= outgoingIdx)
      {
        // The bump happens only when inbound would land at or before outbound. Removing inbound
        // first then shifts the outbound pick one slot higher. Example: inbound 2 and outbound 2
        // give inbound slot 4 and outbound slot 3, so the two never collide. The clamp to the last
        // index keeps 11 and 11 from overflowing, and that case yields 12 and 11.
        inboundIdx = Math.Min(inboundIdx + 1, availableIndices.Count - 1);
      }

      // Get the device timeslot for inbound (user's priority maps to device's actual timeslot)
      var inboundDeviceByte = availableIndices[inboundIdx];
      // Inbound is removed before outbound is picked, so the outbound index counts only the
      // remaining slots. ReverseInterleavedPriorities relies on this order.
      availableIndices.RemoveAt(inboundIdx);

      // For Outgoing capable devices, select outbound timeslot from remaining
      var outgoingDeviceByte = (byte)0;
      if (hasOutgoingParameter)
      {
        // Ensure outgoing index is still valid after removing inbound
        outgoingIdx = Math.Min(outgoingIdx, availableIndices.Count - 1);
        outgoingDeviceByte = availableIndices[outgoingIdx];
        availableIndices.RemoveAt(outgoingIdx);
      }

      // Remaining indices are the user's inbound AND outbound DIP priorities for recalculation
      // This allows the UI to restore user's selections with proper skipping behavior
      var updatedUserPriorities = new List<byte>(availableIndices);

      return (inboundDeviceByte, outgoingDeviceByte, updatedUserPriorities);
    }

    /// <summary>
    /// Reverses interleaved timeslot assignments back to user array indices.
    /// Converts device timeslot numbers back to internal 0-based array indices using the skipping pattern.
    /// </summary>
    /// <param name="deviceInByte">Device's inbound timeslot number (can be 0 if not set, 1-12 if set)</param>
    /// <param name="deviceOutByte">Device's outbound timeslot number (can be 0 if not set, 1-12 if set)</param>
    /// <returns>Tuple of (inboundArrayIndex, outboundArrayIndex) in 0-based format</returns>
    public static (int inboundArrayIndex, int outboundArrayIndex) ReverseInterleavedPriorities(byte deviceInByte, byte deviceOutByte)
    {
      // Handle 0 or unset bytes (no outgoing parameter or not yet configured)
      var inboundArrayIndex = deviceInByte > deviceOutByte
        ? Math.Max(0, deviceInByte - 2)
        : Math.Max(0, deviceInByte - 1);
      var outboundArrayIndex = deviceInByte > deviceOutByte
        ? Math.Max(0, deviceOutByte - 1)
        : Math.Max(0, deviceOutByte - 2);
      

      return (inboundArrayIndex, outboundArrayIndex);
    }

    /// <summary>
    /// Converts raw byte value to index value using the skipping algorithm.
    /// </summary>
    /// <param name="value">Byte value</param>
    /// <param name="totalPriorities">Total priorities available (default 12)</param>
    /// <returns>Index in range [0, totalPriorities-1]</returns>
    public static int ConvertRawByteToIndex(byte value, int totalPriorities = 12)
    {
      // Values at or above the total clamp to the last index. Example: 12 and 200 both become 11,
      // and 1 becomes 0.
      if (value >= totalPriorities)
        return totalPriorities - 1;
      if (value >= 1)
        return value - 1;
      // A 0 byte means "not configured" and maps to the first index, the same as a raw value of 1.
      return 0;  // value == 0
    }
    /// <summary>
    /// Recalculates interleaved priority assignments when user changes a single priority value.
    /// Preserves other user and device values while reallocating priorities using skipping logic.
    /// </summary>
    /// <param name="currentInDeviceByte">Current device's inbound priority value (1-12 or 0 if not configured)</param>
    /// <param name="currentOutDeviceByte">Current device's outbound priority value (1-12 or 0 if not configured)</param>
    /// <param name="newInboundRawByte">User's new inbound value (optional; null means keep current)</param>
    /// <param name="newOutboundRawByte">User's new outbound value (optional; null means keep current)</param>
    /// <param name="hasOutgoingParameter">Whether the device supports outbound priority parameter</param>
    /// <param name="totalPriorities">Total number of priority slots available (default 12)</param>
    /// <returns>Tuple of (recalculated inbound device byte, recalculated outbound device byte, updated user priorities)</returns>
    public static (byte inbound, byte outgoing, List<byte> updatedPriorities)
      RecalculateInterleavedPriorities(byte currentInDeviceByte, byte currentOutDeviceByte,
                                       byte? newInboundRawByte, byte? newOutboundRawByte, bool hasOutgoingParameter, int totalPriorities = 12)
    {
      int inboundArrayIndex, outboundArrayIndex;

      // For Outgoing capable devices, reverse current device bytes to get current user indices
      if (hasOutgoingParameter)
      {
        (inboundArrayIndex, outboundArrayIndex) = ReverseInterleavedPriorities(currentInDeviceByte, currentOutDeviceByte);
      }
      else
      {
        // For Standard devices, use default values and override individually
        inboundArrayIndex = ConvertRawByteToIndex(currentInDeviceByte, totalPriorities);
        // Standard devices have no outbound slot. The value 0 only feeds
        // CalculateInterleavedPriorities, which ignores it when hasOutgoingParameter is false.
        outboundArrayIndex = 0;
      }

      // Update inbound if provided
      if (newInboundRawByte.HasValue)
      {
        inboundArrayIndex = ConvertRawByteToIndex(newInboundRawByte.Value, totalPriorities);
      }

      // Update outbound if provided
      if (newOutboundRawByte.HasValue)
      {
        outboundArrayIndex = ConvertRawByteToIndex(newOutboundRawByte.Value, totalPriorities);
      }

      // Recalculate both with updated values
      return CalculateInterleavedPriorities(inboundArrayIndex, outboundArrayIndex, hasOutgoingParameter, totalPriorities);
    }
  }
}
