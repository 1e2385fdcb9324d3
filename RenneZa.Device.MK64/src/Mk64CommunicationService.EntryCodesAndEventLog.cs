/*
 * Reads and writes the MK64 controller's time settings, entry codes, phone and speed-dial tables
 * and event log, all reached through the device-access helpers of this partial class. The
 * time-zone offset comes from PIC parameters found by fully qualified name, with a DST adjustment
 * worked out locally from week numbers. Entry codes (13 bytes each, from flash address 0), speed
 * dials (from 16384), phone entries (40 bytes each, from 20000) and event records (8 bytes each,
 * from 65536) share flash and are read block by block, then decoded into model objects. Writers
 * encode the same layouts, so each encoder and its decoder must change together.
 */
using System.Globalization;
using System.Text;
using NLog;
using ParameterDataType = RenneZa.Device.Common.ParameterDataType;
using RenneZa.Device.Common;


namespace RenneZa.Device.MK64;

public partial class Mk64CommunicationService : IMk64CommunicationService
{
    /// <summary>
    /// Returns the device's UTC offset in hours, or null when the time-zone parameter, its address
    /// or a matching enum option is missing. Only the first child parameter of each named group is
    /// read. The standard offset comes from the enum option's position, and one hour is added when
    /// the DST flag is set and the device time falls inside the DST window. DST is skipped whenever
    /// deviceUtcTime or any DST parameter is missing.
    /// </summary>
    private async Task<double?> GetDeviceTimezoneOffset(MK64Device mk64Device, DateTime? deviceUtcTime)
    {
        if(mk64Device?.Parameters == null) return null;

        var timezoneParam = mk64Device.Parameters.FirstOrDefault(p => p.FullyQualifiedName == "Time.Zone.Time.Zone");
        var dstParam = mk64Device.Parameters.FirstOrDefault(p => p.FullyQualifiedName == "Time.Zone.DST");
        var dstStartParam = mk64Device.Parameters.FirstOrDefault(p => p.FullyQualifiedName == "Time.Zone.DST.Start");
        var dstEndParam = mk64Device.Parameters.FirstOrDefault(p => p.FullyQualifiedName == "Time.Zone.DST.End");

        if (timezoneParam?.Parameters == null || timezoneParam.Parameters.Count == 0) return null;
        var timezone = timezoneParam.Parameters.First();
        if(timezone.Address.HasValue == false) return null;

        // Only the first byte of the returned buffer is used. That raw byte is matched as a string
        // against each option's Value or Values list, not used as an index.
        var timezoneBuffer = await GetDevicePICParameter(mk64Device, timezone, false, true).ConfigureAwait(false);
        var timezoneValue = timezoneBuffer[0];
        double? offsetHours = null; // This represents the standard (non-DST) timezone offset

        // Check if the timezone parameter has an enum option that can convert the byte to enum string.
        if (timezoneParam.EnumOption?.Options != null)
        {
            var options = timezoneParam.EnumOption.Options;
            for (var optionIndex = 0; optionIndex < options.Count; optionIndex++)
            {
                var enumerableOption = options[optionIndex];
                // Doing both checks to make sure we don't miss any enum options to support only a single value or multiple values.
                if (enumerableOption.Value == timezoneValue.ToString() ||
                    enumerableOption.Values != null && enumerableOption.Values.Contains(timezoneValue.ToString()))
                {
                    // The option index is 12 hours off.
                    offsetHours = optionIndex - 12;
                    break;
                }
            }
        }

        // The standard offset is still returned when DST cannot be evaluated, so callers get a
        // value even without a device clock.
        if (!deviceUtcTime.HasValue) return offsetHours;
        if (dstParam?.Parameters == null || dstParam.Parameters.Count <= 0) return offsetHours;
        if (dstStartParam?.Parameters == null || dstStartParam.Parameters.Count <= 0) return offsetHours;
        if (dstEndParam?.Parameters == null || dstEndParam.Parameters.Count <= 0) return offsetHours;

        var dst = dstParam.Parameters.First();
        var dstStart = dstStartParam.Parameters.First();
        var dstEnd = dstEndParam.Parameters.First();
        if (!(dst.Address.HasValue && dstStart.Address.HasValue && dstEnd.Address.HasValue)) return offsetHours;
        
        var dstBuffer = await GetDevicePICParameter(mk64Device, dst, false, true).ConfigureAwait(false);
        // Only the value 1 enables DST; any other byte keeps the standard offset.
        if (dstBuffer[0] != 1) return offsetHours; // Device is not in DST mode

        var dstStartBuffer = await GetDevicePICParameter(mk64Device, dstStart, false, true).ConfigureAwait(false);
        var dstEndBuffer = await GetDevicePICParameter(mk64Device, dstEnd, false, true).ConfigureAwait(false);
        var dstStartWeekNumber = dstStartBuffer[0];
        var dstEndWeekNumber = dstEndBuffer[0];

        // offsetHours stays null when no enum option matched the timezone byte: the offset is unknown.
        if (!offsetHours.HasValue) return offsetHours;
        // The DST window is checked against local standard time, so the UTC time is shifted by the
        // standard offset first.
        var localTimeFromUtc = deviceUtcTime.Value.AddHours(offsetHours.Value);

        // Check if current local time falls within DST period
        var isDst = IsWithinDstPeriod(localTimeFromUtc, dstStartWeekNumber, dstEndWeekNumber);
        if (isDst)
        {
            // Add 1 hour to the standard offset for DST
            offsetHours = (offsetHours ?? 0) + 1;
        }
        return offsetHours;
    }

    /// <summary>
    /// Determines if the given local time falls within the DST period
    /// </summary>
    private static bool IsWithinDstPeriod(DateTime localTime, int startWeek, int endWeek)
    {
        // Both boundaries use the local time's own year. Start is inclusive and end is exclusive,
        // both at 02:00 local standard time.
        var year = localTime.Year;
        
        // Calculate DST start: nth Sunday of March at 2AM
        var dstStart = GetNthSundayOfMonth(year, 3, startWeek).AddHours(2);
        
        // Calculate DST end: nth Sunday of November at 2AM
        var dstEnd = GetNthSundayOfMonth(year, 11, endWeek).AddHours(2);
        
        // Check if current time is within DST period
        return localTime >= dstStart && localTime < dstEnd;
    }

    /// <summary>
    /// Gets the nth Sunday of a given month
    /// </summary>
    private static DateTime GetNthSundayOfMonth(int year, int month, int n)
    {
        var firstDayOfMonth = new DateTime(year, month, 1);
        // Days from the 1st to the first Sunday. Example: if the 1st is a Wednesday (3), (0 - 3 +
        // 7) % 7 = 4, so the first Sunday is the 5th and n = 2 gives the 12th.
        var daysUntilSunday = ((int)DayOfWeek.Sunday - (int)firstDayOfMonth.DayOfWeek + 7) % 7;
        var firstSunday = firstDayOfMonth.AddDays(daysUntilSunday);
        
        // Add weeks to get nth Sunday
        return firstSunday.AddDays((n - 1) * 7);
    }

    /// <summary>
    /// Builds a display string from six consecutive RAM bytes starting at 989: year, month, day,
    /// minutes low byte, minutes high byte and a one-hot weekday. Returns null when the year byte
    /// is 0, read as meaning no time is set.
    /// </summary>
    private async Task<string?> GetNtpBaseTimeStringFromRam(MK64Device mk64Device)
    {
        const int ntpBaseAddress = 989;
        var year = await GetDeviceRAM(mk64Device, ntpBaseAddress, true).ConfigureAwait(false);
        var month = await GetDeviceRAM(mk64Device, ntpBaseAddress + 1, true).ConfigureAwait(false);
        var date = await GetDeviceRAM(mk64Device, ntpBaseAddress + 2, true).ConfigureAwait(false);
        var timeLowByte = await GetDeviceRAM(mk64Device, ntpBaseAddress + 3, true).ConfigureAwait(false);
        var timeHighByte = await GetDeviceRAM(mk64Device, ntpBaseAddress + 4, true).ConfigureAwait(false);
        var dayOfWeekByte = await GetDeviceRAM(mk64Device, ntpBaseAddress + 5, true).ConfigureAwait(false);

        if (year == 0) return null;
        
        // The RAM holds only a two-digit year, and values below 69 are taken as 20xx. The year is
        // zero-padded, so a value of 5 gives "2005".
        var fullYear = year < 69 ? $"20{year:D2}" : $"19{year}";
        // Month and day names follow the current UI culture, so the text is for display and not
        // meant to be parsed back.
        var monthString = CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(month);

        // Calculate hours and minutes
        var totalMinutes = timeLowByte | (timeHighByte << 8);
        // The two time bytes hold minutes since midnight, little-endian. Example: low 44 and high
        // 2 give 556 minutes, shown as 09:16.
        var hours = totalMinutes / 60;
        var minutes = totalMinutes % 60;

        // Convert day of week bit to name
        var dayOfWeekInt = dayOfWeekByte switch {
            0b00000001 => 0, // Sunday
            0b00000010 => 1, // Monday
            0b00000100 => 2, // Tuesday
            0b00001000 => 3, // Wednesday
            0b00010000 => 4, // Thursday
            0b00100000 => 5, // Friday
            0b01000000 => 6, // Saturday
            _ => -1
        };
        // A weekday byte with zero or several bits set gives an empty name, and the string then
        // begins with a space.
        var dayOfWeekName = dayOfWeekInt >= 0 
            ? CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)dayOfWeekInt)
            : "";
        
        return $"{dayOfWeekName} {date} {monthString} {fullYear} {hours:D2}:{minutes:D2}";
    }

    /// <summary>
    /// Only K17IP firmware has phone entries. Product codes 0 and 1 have 251 entries; any other
    /// code, including a null one, has 12 keypad entries.
    /// </summary>
    public uint GetTotalPhoneEntries(MK64Device mk64Device)
    {
        if (mk64Device.FirmwareName != "K17IP") return 0;
        return mk64Device.ProductCode switch {
            0 or 1 => 251,
            _ => 12
        };
    }
    /// <summary>
    /// Entry codes exist only on K17IP firmware, which always has 1000 slots.
    /// </summary>
    public uint GetTotalEntryCodes(MK64Device mk64Device)
    {
        if (mk64Device.FirmwareName != "K17IP") return 0;
        return 1000;
    }

    public uint GetTotalPhoneBlocks(MK64Device mk64Device)
    {
        var totalEntries = GetTotalPhoneEntries(mk64Device);
        if (totalEntries == 0)
        {
            throw new Exception("This product does not support phone entries");
        }

        // Each phone entry takes 40 bytes, a 20-byte primary number and a 20-byte roll-over
        // number. For 251 entries that is 10040 bytes.
        return BytesToFlashBlocks(40 * totalEntries);
        
    }

    public uint GetTotalEntryCodeBlocks(MK64Device mk64Device)
    {
        var totalEntries = GetTotalEntryCodes(mk64Device);
        if (totalEntries == 0)
        {
            throw new Exception("This product does not support card entries");
        }

        // Each entry code takes 13 bytes, so 1000 codes need 13000 bytes. That stays below the
        // speed-dial area at 16384.
        return BytesToFlashBlocks(totalEntries * 13);
    }

    public uint GetTotalSpeedDialBlocks(MK64Device mk64Device)
    {
        var totalEntries = GetTotalPhoneEntries(mk64Device);
        if (totalEntries == 0)
        {
            throw new Exception("This product does not support phone entries");
        }

        // The speed-dial area is a fixed 1000 bytes, whatever the entry count; the entry count is
        // used only to reject unsupported products.
        return BytesToFlashBlocks(1000);
    }

    private static uint BytesToFlashBlocks(uint bytes)
    {
        // Ceiling division: any part of a block counts as a whole block, so one byte past a block
        // boundary adds a block.
        return (bytes + FlashBlockSize - 1) / FlashBlockSize;
    }

    public async Task<byte[]> GetPhoneNumberBlock(MK64Device device, uint blockIndex)
    {
        // Phone entries start at flash address 20000. Block n covers the FlashBlockSize bytes
        // starting at 20000 + n × FlashBlockSize.
        var startPosition = 20000 + FlashBlockSize * blockIndex;
        var parameter = new WritableParameter
        {
            Address = startPosition,
            MemoryBlockSize = (int)FlashBlockSize,
            MemoryType = "FlashRAM"
        };
        
        return await GetAsciiParameterAsByteArray(device, parameter, false, false);
    }

    public async Task SetPhoneNumber(MK64Device device, PhoneEntry phoneEntry, int index)
    {
        // Entry index × 40 gives the primary number's address. Example: index 3 writes the primary
        // number at 20120 and the roll-over number at 20140.
        var primaryPhoneNumberPosition = (uint)(20000 + index * 40);
        var parameter = new WritableParameter
        {
            Address = primaryPhoneNumberPosition,
            MemoryBlockSize = 20,
            MemoryType = "FlashRAM"
        };
        await SetAsciiParameter(device, parameter, phoneEntry.PrimaryPhoneNumber, false);

        var rollOverPhoneNumberPosition = primaryPhoneNumberPosition + 20;
        var rollOverParameter = new WritableParameter
        {
            Address = rollOverPhoneNumberPosition,
            MemoryBlockSize = 20,
            MemoryType = "FlashRAM"
        };
        await SetAsciiParameter(device, rollOverParameter, phoneEntry.RollOverPhoneNumber, false);
    }

    public async Task SetEntryCode(MK64Device device, EntryCode entryCode, int index)
    {
        const int bytesPerEntry = 13;
        // Entry codes start at flash address 0, so index × 13 is the absolute address. Example:
        // index 2 is written at 26.
        var entryPosition = (uint)(index * bytesPerEntry);
        var byteArray = ConvertEntryCodeToByteArray(entryCode);
        var parameter = new WritableParameter
        {
            Address = entryPosition,
            MemoryBlockSize = bytesPerEntry,
            MemoryType = "FlashRAM"
        };
        await SetByteArrayParameter(device, parameter, byteArray, false).ConfigureAwait(false);
    }

    private byte[] ConvertEntryCodeToByteArray(EntryCode entry)
    {
        // Layout: byte 0 holds the flags, bytes 1–3 the keyless code, 4–5 the card number
        // big-endian, 6 the facility code, 7 the weekday bits, 8–9 the start minutes and 10–11 the
        // end minutes (both little-endian). Byte 12 is left zero.
        var byteArray = new byte[13];
        
        // Calculate first byte
        byte firstByte = 0;
        // Bits 0–2 hold the relay function, bits 3–5 the relay 1, relay 2 and one-time flags, and
        // the entry type is ORed in as its own bit value. ConvertFlashBlocksToEntryCodes reverses
        // this.
        firstByte |= (byte)entry.RelayFunction;
        if (entry.IsRelay1Enabled) firstByte |= 0b1000;
        if (entry.IsRelay2Enabled) firstByte |= 0b10000;
        if (entry.IsOneTime) firstByte |= 0b100000;
        firstByte |= (byte)entry.EntryType;
        byteArray[0] = firstByte;
        
        // KeylessCode mapping
        string mappedKeylessCode = (entry.KeylessCode ?? "")
            .Replace("0", "A")
            .PadRight(6, '0'); // Pad with '0' if necessary to ensure 3 bytes
        
        // Insert keyless code bytes
        for (var i = 0; i < 3; i++)
        {
            // The digit 0 is stored as nibble A so that nibble 0 can mean "no digit". Example:
            // "1230" becomes "123A00", stored as 0x12 0x3A 0x00. Only the first six characters are
            // used, and any character that is not a hex digit makes Convert.ToByte throw.
            byteArray[i + 1] = Convert.ToByte(mappedKeylessCode.Substring(i * 2, 2), 16); // Convert hex to byte
        }

        // Card number & facility code
        var cardNumber = Int32.TryParse(entry.CardNumber, out var cn) ? cn : 0;
        // Text that does not parse as a number becomes 0. Only the low 16 bits of the card number
        // are kept.
        byteArray[4] = (byte)((cardNumber >> 8) & 0xFF);
        byteArray[5] = (byte)(cardNumber & 0xFF);
        var facilityCode = Int32.TryParse(entry.FacilityCode, out var fc) ? fc : 0;
        // Only the low byte of the facility code is kept, so 300 is stored as 44.
        byteArray[6] = (byte)(facilityCode & 0xFF);

        // Days enabled
        byte daysEnabledBits = 0;
        if (entry.SundayEnabled) daysEnabledBits |= 0b00000001;
        if (entry.MondayEnabled) daysEnabledBits |= 0b00000010;
        if (entry.TuesdayEnabled) daysEnabledBits |= 0b00000100;
        if (entry.WednesdayEnabled) daysEnabledBits |= 0b00001000;
        if (entry.ThursdayEnabled) daysEnabledBits |= 0b00010000;
        if (entry.FridayEnabled) daysEnabledBits |= 0b00100000;
        if (entry.SaturdayEnabled) daysEnabledBits |= 0b01000000;
        byteArray[7] = daysEnabledBits;
        
        // Start time
        var startTimeMinutes = (int)entry.StartTimeMinutes.TotalMinutes % 1440;
        // Times wrap at 1440 minutes, so a full 24:00 span cannot be written through this path.
        byteArray[8] = (byte)(startTimeMinutes & 0xFF);
        byteArray[9] = (byte)((startTimeMinutes >> 8) & 0xFF);
        
        // End time
        var endTimeMinutes = (int)entry.EndTimeMinutes.TotalMinutes % 1440;
        // When both times are 0, the end time is written as 0x05A0 = 1440 minutes. The decoder
        // caps at 1440, so this reads back as a 24-hour end.
        if(startTimeMinutes == 0 && endTimeMinutes == 0) // Special case
        {
            byteArray[10] = 0b10100000;
            byteArray[11] = 5;
        }
        else
        {
            byteArray[10] = (byte)(endTimeMinutes & 0xFF);
            byteArray[11] = (byte)((endTimeMinutes >> 8) & 0xFF);
        }

        return byteArray;
    }

    public async Task<byte[]> GetSpeedDialBlock(MK64Device device, uint blockIndex)
    {
        // Speed-dial data starts at flash address 16384 and is read in whole flash blocks.
        var position = 16384 + FlashBlockSize * blockIndex;
        var parameter = new WritableParameter
        {
            Address = position,
            MemoryBlockSize = (int)FlashBlockSize,
            MemoryType = "FlashRAM"
        };
        return await GetAsciiParameterAsByteArray(device, parameter, false, false);
    }

    public async Task SetDialCodes(MK64Device device, List<byte> dialCodes)
    {
        var currentPosition = (uint)16384;
        // At most 1000 bytes are written, in 64-byte chunks. Each chunk's start address advances
        // by FlashBlockSize from 16384.
        var blocks = dialCodes.Take(1000).Chunk(64);
        foreach (var block in blocks)
        {
            var parameter = new WritableParameter
            {
                Address = currentPosition,
                MemoryBlockSize = block.Length,
                MemoryType = "FlashRAM"
            };
            currentPosition += FlashBlockSize;
            await SetByteArrayParameter(device, parameter, block, false);
        }
    }

    public async Task<byte[]> GetEntryCodeBlock(MK64Device device, uint blockIndex)
    {
        // No clue why entry code data starts at position zero.
        var position = FlashBlockSize * blockIndex; 
        // Entry codes begin at flash address 0, so block n is simply n × FlashBlockSize.
        var parameter = new WritableParameter
        {
            Address = position,
            MemoryBlockSize = (int)FlashBlockSize,
            MemoryType = "FlashRAM"
        };
        return await GetAsciiParameterAsByteArray(device, parameter, false, false);
    }

    public List<PhoneEntry> ConvertFlashBlocksToPhoneEntries(List<byte[]> blocks)
    {
        // All blocks are joined, cut into 20-byte numbers and paired as primary and roll-over.
        // Numbers can therefore span block boundaries without breaking apart.
        return blocks
            .SelectMany(b => b)
            .Chunk(20)
            .Chunk(2)
            .Select(bytes =>
            {
                var primaryPhoneNumber = ConvertBytesToAsciiString(bytes[0]);
                var rollOverPhoneNumber = "";
                // A trailing lone 20-byte number becomes an entry with an empty roll-over number.
                if (bytes.Length == 2) 
                {
                    rollOverPhoneNumber = ConvertBytesToAsciiString(bytes[1]);
                }
                return new PhoneEntry(primaryPhoneNumber, rollOverPhoneNumber);
            })
            .ToList();
    }

    public List<EntryCode> ConvertFlashBlocksToEntryCodes(List<byte[]> blocks)
    {
        // The joined block bytes are cut into 13-byte records, reversing
        // ConvertEntryCodeToByteArray.
        return blocks
            .SelectMany(b => b)
            .Chunk(13)
            .Select(bytes =>
            {
                var relayFunction = EntryCodeRelayFunction.None;
                var relay1 = false;
                var relay2 = false;
                var oneTime = false;
                var entryType = EntryCodeEntryType.None;
                var keylessCode = "";
                var days = new List<DaysEnabled>();
                var cardNumber = 0;
                var facilityCode = 0;
                var startTime = TimeSpan.Zero;
                var endTime = TimeSpan.Zero;
                List<string> daysOfWeek =
                [
                    "Sunday",
                    "Monday",
                    "Tuesday",
                    "Wednesday",
                    "Thursday",
                    "Friday",
                    "Saturday"
                ];
                // A short trailing chunk becomes an entry with default fields and every day
                // disabled.
                if (bytes.Length == 13)
                {
                    var firstByte = bytes[0];
                    
                    // The relay function must equal the low three bits exactly. If no enum value
                    // matches, FirstOrDefault gives the enum's default value.
                    var inputType = firstByte & 0b0111;
                    relayFunction = Enum.GetValues<EntryCodeRelayFunction>()
                        .OrderByDescending(x => x)
                        .FirstOrDefault(x => (int)x == inputType);
                    if((firstByte & 0b1000) == 0b1000) relay1 = true;
                    if((firstByte & 0b10000) == 0b10000) relay2 = true;
                    if((firstByte & 0b100000) == 0b100000) oneTime = true;
                    
                    // Picks the largest entry-type value whose bits are all set in byte 0. If none
                    // match, the enum's default value is used.
                    entryType = Enum.GetValues<EntryCodeEntryType>()
                        .OrderByDescending(x => x)
                        .FirstOrDefault(x => (firstByte & (int)x) == (int)x);
                    
                    var keylessCodeStringBuilder = new StringBuilder();
                    for (var i = 1; i <= 3; i++)
                    {
                        // Each nibble is turned into a character by adding '0', so nibble A
                        // becomes ':'.
                        keylessCodeStringBuilder.Append((char)((bytes[i] >> 4) + '0'));
                        keylessCodeStringBuilder.Append((char)((bytes[i] & 0x0F) + '0'));
                    }

                    // Removing '0' drops the empty nibbles first, then ':' is turned back into the
                    // digit 0. Example: 0x12 0x3A 0x00 gives "123:00", then "123:", then "1230".
                    keylessCodeStringBuilder.Replace("0", "");
                    keylessCodeStringBuilder.Replace(":", "0");
                    keylessCode = keylessCodeStringBuilder.ToString();

                    // The card number is read big-endian as an unsigned 16-bit value, matching the
                    // encoder.
                    cardNumber = (ushort)((bytes[4] << 8) | bytes[5]);
                    facilityCode = bytes[6];

                    days = daysOfWeek.Select((x, i) =>
                    {
                        var dayBit = 1 << i;
                        return new DaysEnabled(x, (bytes[7] & dayBit) == dayBit);
                    }).ToList();
                    // Start and end minutes are little-endian and capped at 1440, so the 0x05A0
                    // special case decodes to 24 hours.
                    startTime = TimeSpan.FromMinutes(Math.Min((bytes[8] | (bytes[9] << 8)), 1440));
                    endTime =  TimeSpan.FromMinutes(Math.Min((bytes[10] | (bytes[11] << 8)), 1440));
                }
                else
                {
                    days = daysOfWeek.Select(x => new DaysEnabled(x, false)).ToList();
                }

                // The last argument is always empty, because flash records carry no value for it.
                return new EntryCode(
                    relayFunction, relay1, relay2, oneTime, entryType, keylessCode,
                    cardNumber.ToString(), facilityCode.ToString(),
                    days[0].Enabled, days[1].Enabled, days[2].Enabled, days[3].Enabled, days[4].Enabled, days[5].Enabled, days[6].Enabled,
                    startTime, endTime, string.Empty
                );
            })
            .ToList();
    }

    public List<string> GetPhoneIndices(MK64Device device)
    {
        var totalPhoneEntries = GetTotalPhoneEntries(device);
        // Twelve-entry products are addressed by keypad key, in the order 1–9, 0, *, #. Other
        // products use "0" to "N-1", for example "0" to "250" for 251 entries, and an empty list
        // when the product has no entries.
        if (totalPhoneEntries == 12)
        {
            return Enumerable.Range(1, 9).Select(x => x.ToString())
                .Concat(new[] { "0", "*", "#" })
                .ToList();
        }

        return Enumerable.Range(0, (int)totalPhoneEntries)
            .Select(x => x.ToString())
            .ToList();
    }

    public uint GetTotalEventLogEntries(MK64Device mk64Device)
    {
        return mk64Device.FirmwareName == "K17IP" ? (uint)4095 : 0;
    }

    public uint GetTotalEventLogBlocks(MK64Device mk64Device)
    {
        var totalEntries = GetTotalEventLogEntries(mk64Device);
        if (totalEntries == 0)
        {
            throw new Exception("This product does not support event logs");
        }
        // With 4095 records of 8 bytes each, the log takes 32760 bytes of flash from address
        // 65536.
        return BytesToFlashBlocks(8 * totalEntries);
    }

    public async Task<byte[]> GetEventLogBlock(MK64Device device, uint blockIndex)
    {
        // EventLog addresses start at 65536, 8 bytes per event
        var startPosition = 65536 + FlashBlockSize * blockIndex;
        var parameter = new WritableParameter
        {
            Address = startPosition,
            MemoryBlockSize = (int)FlashBlockSize,
            MemoryType = "FlashRAM"
        };

        return await GetAsciiParameterAsByteArray(device, parameter, true, false);
    }

    public async Task<int> GetEventLogReadPosition(MK64Device device)
    {
        // The read pointer is a 16-bit value in internal EE, with its low byte at address 49 and
        // its high byte at 50. Example: 16 and 2 give 528.
        var startPositionLowBits = await GetDeviceInternalEE(device, 49, false, true).ConfigureAwait(false);
        var startPositionHighBits = await GetDeviceInternalEE(device, 50, false, true).ConfigureAwait(false);
        var startPosition = startPositionLowBits + (startPositionHighBits * 256);
        return startPosition;
    }

    public async Task SetEventLogReadPosition(MK64Device device, int position)
    {
        if (device.FirmwareName != "K17IP")
        {
            throw new Exception("This product does not support event logs");
        }
        // Splits the position into bytes, so 1000 is stored as 232 (low) and 3 (high). Values
        // outside 0–65535 lose their upper bits through the byte casts.
        var startPositionLowBits = (byte)(position % 256);
        var startPositionHighBits = (byte)(position / 256);
        await SetDeviceInternalEE(device, 49, startPositionLowBits).ConfigureAwait(false);
        await SetDeviceInternalEE(device, 50, startPositionHighBits).ConfigureAwait(false);
    }



    public async Task<int> GetEventLogEndPosition(MK64Device device)
    {
        if (device.FirmwareName != "K17IP")
        {
            throw new Exception("This product does not support event logs");
        }
        // The end pointer uses the same 16-bit little-endian layout at addresses 51 and 52.
        var endPositionLowBits = await GetDeviceInternalEE(device, 51, false, true).ConfigureAwait(false);
        var endPositionHighBits = await GetDeviceInternalEE(device, 52, false, true).ConfigureAwait(false);
        var endPosition = endPositionLowBits + (endPositionHighBits * 256);
        return endPosition;
    }

    private static RenneZa.Device.Common.WritableParameter GetLogDialPadErrorsParameter()
    {
        return new WritableParameter
        {
            Address = 36,
            FlagBitMask = "6",
            MemoryType = "EEFlag",
            DataType = ParameterDataType.Bool.ToString()
        };
    }

    private static RenneZa.Device.Common.WritableParameter GetDisplayLiveLoggingParameter()
    {
        // Unlike the dial-pad flag, this flag is read and written without inversion.
        return new WritableParameter
        {
            Address = 57,
            FlagBitMask = "3",
            MemoryType = "EEFlag",
            DataType = "Bool"
        };
    }

    public async Task<bool> GetLogDialPadErrors(MK64Device device)
    {
        // Firmware stores these values as 0=log, 1=no log.
        var logDialPadErrors = await GetBoolParameter(device, GetLogDialPadErrorsParameter(), false).ConfigureAwait(false);
        return !logDialPadErrors;
    }

    public async Task SetLogDialPadErrors(MK64Device device, bool value)
    {
        // Firmware stores these values as 0=log, 1=no log.
        await SetBoolParameter(device, GetLogDialPadErrorsParameter(), !value, true).ConfigureAwait(false);
    }

    public async Task<bool> GetDisplayLiveLogging(MK64Device device)
    {
        return await GetBoolParameter(device, GetDisplayLiveLoggingParameter(), false).ConfigureAwait(false);
    }

    public async Task SetDisplayLiveLogging(MK64Device device, bool value)
    {
        await SetBoolParameter(device, GetDisplayLiveLoggingParameter(), value, true).ConfigureAwait(false);
    }

    public async Task TriggerRemoteUpgrade(MK64Device mk64Device, string host, int port)
    {
        // The port is checked before anything is written to the device, so an invalid port leaves
        // it untouched.
        if (port < 0 || port > 65535)
        {
            throw new ArgumentException("Port must be between 0 and 65535");
        }
        await SetMK64ResetHoldOff(mk64Device, false);
        // The port is sent in uppercase hex, so 8080 becomes "1F90". The reset hold-off is cleared
        // before the BG command is sent.
        var portHex = port.ToString("X");
        await SetASDCommand(mk64Device, "BG", $"{host} {portHex}", true, true); // Prepares the MK64 for firmware update.
    }

    public List<EventLog> ConvertFlashBlocksToEventLogEntries(List<byte[]> blocks, MK64Device device, string[] entryCodeTenantNames, string[] phoneNumberTenantNames)
    {
        // Records are taken every 8 bytes from the joined blocks. A trailing partial record is
        // dropped by the integer division.
        var combined = blocks.SelectMany(x => x).ToArray();

        var events = new List<EventLog>();
        var eventCount = combined.Length / 8;

        for (var recordIndex = 0; recordIndex < eventCount; recordIndex++)
        {
            var offset = recordIndex * 8;

            try
            {
                // The phone names go to the speed-dial parameter and the entry-code names to the
                // entry-code parameter. A null product code becomes 0.
                var evt = ParseEventLogEntry(combined, offset, phoneNumberTenantNames, entryCodeTenantNames, device.FirmwareName ?? "", device.ProductCode ?? default);
                if (evt != null && !IsEmptyEventLogEntry(evt))
                {
                    events.Add(evt);
                }
            }
            catch (Exception ex)
            {
                // A record that throws is logged and skipped, so one bad record does not stop the
                // rest from being read.
                Logger.Error(ex, $"Failed to parse event log entry at index {recordIndex}");
            }
        }

        return events;
    }

    private EventLog? ParseEventLogEntry(byte[] datachunk, int offset, string[] speedDialNames, string[] entryCodeNames, string productType, byte productCode)
    {
        // Returns null when fewer than 8 bytes remain at the offset. Otherwise a byte 4 of 0 gives
        // an empty record, a nonzero high nibble gives an error record, and anything else is
        // decoded as a normal event.
        if (datachunk.Length < offset + 8)
        {
            return null;
        }

        // Extract 8 bytes relevant to this entry.
        var data = new byte[8];
        Array.Copy(datachunk, offset, data, 0, 8);

        var timestamp = DateTime.MinValue;
        var entryDescription = "";
        string? doorStatus = null;
        string? speedDialInfo = null;
        string? positionInfo = null;
        var error = false;
        // Parse month/day/hour/min or error code from bytes 0-4.
        // d[0]: shifted 2 bits, month is in lower 4 bits of d[4].
        // d[1]-d[2]: min+hour
        // d[3]: day byte
        if (data[4] > 0)
        {
            var mon = data[4] & 0x0f;
            // Bytes 1–2 hold minutes since midnight, little-endian, and byte 0 holds seconds × 4.
            // Example: 44, 2 and 120 give 09:16:30.
            var min = data[2] * 256 + data[1];
            var hour = min / 60;
            min = min % 60;
            var second = data[0] / 4;
            var date = data[3];
            try
            {
                // Records carry no year, so the current year is assumed. Any impossible date, such
                // as month 0, falls back to DateTime.MinValue instead of throwing.
                timestamp = new DateTime(DateTime.Now.Year, mon, date, hour, min, second);
            }
            catch
            {
                timestamp = DateTime.MinValue;
            }
        }

        if (data[4] == 0)
        {
            return new EventLog(timestamp, entryDescription, doorStatus, speedDialInfo, positionInfo, error);
        }

        if ((data[4] >> 4) == 0)
        {
            entryDescription = ParseNormalEventLogEntry(data, speedDialNames, entryCodeNames, productType, productCode, out doorStatus, out speedDialInfo, out positionInfo);
        }
        else
        {
            error = true;
            entryDescription = ParseErrorEventLogEntry(data);
        }

        return new EventLog(timestamp, entryDescription, doorStatus, speedDialInfo, positionInfo, error);
    }

    private string ParseNormalEventLogEntry(byte[] data, string[] speedDialNames, string[] entryCodeNames, string productType, byte productCode, out string? doorStatus, out string? speedDialInfo, out string? positionInfo)
    {
        doorStatus = null;
        speedDialInfo = null;
        positionInfo = null;
        var entryDescription = "";

        // Handle logging byte
        var loggingByte = data[5];
        // Later checks overwrite earlier ones. Bits 0 and 1 together give "Card + Keyless", bit 2
        // overrides with Remote, and bit 3 overrides everything with Request to Exit.
        if ((loggingByte & 0b00000001) > 0) entryDescription = "Card";
        if ((loggingByte & 0b00000010) > 0) entryDescription = "Keyless";
        if ((loggingByte & 0b00000011) == 0b00000011) entryDescription = "Card + Keyless";
        if ((loggingByte & 0b00000100) > 0) entryDescription = "Remote";
        if ((loggingByte & 0b00001000) > 0) entryDescription = "Request to Exit";

        // Call events are considered only when no access bit (0–3) is set, and bit 5 wins over bit
        // 4.
        if (string.IsNullOrEmpty(entryDescription))
        {
            if ((loggingByte & 0b00010000) > 0) entryDescription = "Call Begin";
            if ((loggingByte & 0b00100000) > 0) entryDescription = "Call End";
        }
        else
        {
            // Door status logic
            doorStatus = ParseEventLogDoorStatus(loggingByte);
        }

        var offsetByte = data[6];
        var commandByte = data[7];

        // The speed-dial helper may rewrite the description through ref.
        if (entryDescription.Contains("Call"))
        {
            speedDialInfo = ParseEventLogSpeedDialInfo(offsetByte, speedDialNames, productType, productCode, ref entryDescription);
        }
        else if (entryDescription.StartsWith("Re"))
        {
            // "Re" matches both Remote and Request to Exit. For these the relay action replaces
            // the door status set above.
            doorStatus = ParseEventLogRelayAction(loggingByte, commandByte);
        }
        else if (!string.IsNullOrEmpty(entryDescription))
        {
            // Bytes 7 and 6 form the entry code's flash byte address. Since codes are 13 bytes
            // from address 0, this gives the 1-based entry number: for example, 0 and 26 give 3.
            var fileNumber = (commandByte * 256 + offsetByte) / 13 + 1;
            positionInfo = fileNumber.ToString();

            // The tenant name is added only when the name array reaches that entry and the name is
            // non-empty; otherwise only the number is shown.
            if (fileNumber <= entryCodeNames.Length && !string.IsNullOrEmpty(entryCodeNames[fileNumber - 1]))
            {
                positionInfo = $"{fileNumber} - {entryCodeNames[fileNumber - 1]}";
            }
        }

        return entryDescription;
    }
}
