using System.Collections.Generic;
using System.Linq;

namespace RenneZa.Device.Common;

public class BinaryOption
{
    public string DisplayName { get; set; }
    public string FlagBitMask { get; set; }
    public bool IsEnabled { get; set; }
}

/// <summary>
/// Packs enabled flag bits into a byte array.
/// </summary>
public class BinaryOptions
{
    public string IsAnyBitMask { get; set; }
    public List<BinaryOption> Options { get; set; }

    public byte[] Values
    {
        get
        {
            // The highest bit index sets the array size: max 10 gives 10/8 + 1 = 2 bytes. Options
            // must be non-empty and every FlagBitMask must be a decimal integer, or this throws.
            int highestBitIndex = Options.Max(x => int.Parse(x.FlagBitMask));
            // this code byte wise divides so that 3 uint true/false parameters are treated as a shared memory location (i.e. you have device.IsBeepingOn, device.IsVolumeButtonsEnabled, and 
            // device.IsInstructionScriptEnabled from one option group with a flag bit mask of "0", "1", and "2". This ensures that data is not overwritten, since we're only setting the value
            // when the control data context attempts to change in the gui. If two bits from a checkbox option are off and one is on, one bit will clear, but one deparat parameter would be
            // set as all off at any given moment)
            var values = new byte[highestBitIndex / 8 + 1];

            if (!string.IsNullOrEmpty(IsAnyBitMask))
            {
                if (Options.Any(x => x.IsEnabled))
                {
                    // IsAnyBitMask is set when any option is on, and it must be within the array
                    // size derived from the options.
                    int anyBitIndex = int.Parse(IsAnyBitMask);
                    values[anyBitIndex / 8] |= (byte)(1 << (anyBitIndex % 8) & 0xFF);
                }
            }

            foreach (BinaryOption binaryOption in Options.Where(x => x.IsEnabled))
            {
                int bitIndex = int.Parse(binaryOption.FlagBitMask);
                values[bitIndex / 8] |= (byte)(1 << (bitIndex % 8) & 0xFF);
            }

            return values;
        }
    }
}
