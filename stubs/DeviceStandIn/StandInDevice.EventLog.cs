// Part of the stand-in for MK64 units: its event log, kept as the unit keeps it in external flash at 65536, a ring
// of 4095 records of 8 bytes. EE 0x33/0x34 hold the end position (the byte offset the next record goes to) and
// EE 0x31/0x32 the read position the app moves. What happens at the unit is logged as it happens: a code typed at
// the keypad (an access record naming the entry code in flash that holds it, with the door(s) of its relays, or a
// keyless error holding the digits unless EE 0x24 bit 6 says not to log dial-pad errors) and a call begun or ended.
// The record layout is the one RenneZa.Device.MK64 decodes.
namespace DeviceStandIn;

public sealed partial class StandInDevice
{
    public const int EventLogAddress = 65536;
    public const int EventLogRecords = 4095;
    public const int EntryCodeSize = 13;
    public const int EntryCodes = 1000;

    /// <summary>Someone types a code (up to six digits) at the keypad at the given time.</summary>
    public void EnterCode(string digits, DateTime at)
    {
        var typed = KeypadNibbles(digits);
        lock (_sync)
        {
            for (var offset = 0; offset < EntryCodes * EntryCodeSize; offset += EntryCodeSize)
            {
                // A keypad code (entry type 0x80) whose digits b1-3 are the ones typed.
                if ((Flash[offset] & 0x80) == 0 || !Flash.AsSpan(offset + 1, 3).SequenceEqual(typed)) continue;
                var doors = ((Flash[offset] & 0x08) != 0 ? 0x50 : 0) | ((Flash[offset] & 0x10) != 0 ? 0xA0 : 0);
                Log(at, 0x00, (byte)(0x02 | doors), (byte)offset, (byte)(offset >> 8));
                return;
            }
            if ((EE[0x24] & 0x40) == 0) Log(at, 0x80, typed[0], typed[1], typed[2]);
        }
    }

    /// <summary>A call to the speed dial (0xFF: a call coming in) begins or ends at the given time.</summary>
    public void Call(byte speedDial, bool begin, DateTime at)
    {
        lock (_sync) Log(at, 0x00, begin ? (byte)0x10 : (byte)0x20, speedDial, 0);
    }

    /// <summary>Digits as nibbles, 0 written as 0xA, right-padded with 0 nibbles to three bytes.</summary>
    private static byte[] KeypadNibbles(string digits)
    {
        var nibbles = digits.Select(c => c == '0' ? 0xA : c - '0').Concat(Enumerable.Repeat(0, 6)).Take(6).ToArray();
        return Enumerable.Range(0, 3).Select(i => (byte)(nibbles[2 * i] << 4 | nibbles[2 * i + 1])).ToArray();
    }

    /// <summary>
    /// One record at the end position: seconds × 4, minute of day LE16, day, the month with the error kind in the
    /// high bits, then three bytes of the event; the end position moves on a record and wraps.
    /// </summary>
    private void Log(DateTime at, byte errorKind, byte d5, byte d6, byte d7)
    {
        var minutes = at.Hour * 60 + at.Minute;
        var end = EE[0x33] | EE[0x34] << 8;
        new[] { (byte)(at.Second * 4), (byte)minutes, (byte)(minutes >> 8), (byte)at.Day, (byte)(errorKind | at.Month), d5, d6, d7 }
            .CopyTo(Flash, EventLogAddress + end);
        end = (end + 8) % (EventLogRecords * 8);
        EE[0x33] = (byte)end;
        EE[0x34] = (byte)(end >> 8);
    }
}
