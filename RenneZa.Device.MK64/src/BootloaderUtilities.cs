using System.Linq;

namespace RenneZa.Device.MK64
{
    /// <summary>
    /// Contains Helper functions for the bootloader.
    /// </summary>
    public static class BootloaderUtilities
    {
        /// <summary>
        /// The length of the byte buffer when writing to address space.
        /// </summary>
        /// <seealso cref="BootloaderAddressLength"/>
        /// <seealso cref="BootloaderDataLength"/>
        /// <remarks>= <seealso cref="BootloaderAddressLength"/> + <seealso cref="BootloaderDataLength"/></remarks>
        public const int BootloaderPayloadLength = 66;

        /// <summary>
        /// The length of the address space that must precede the payload, when writing.
        /// </summary>
        /// <seealso cref="BootloaderPayloadLength"/>
        public const int BootloaderAddressLength = 2;

        /// <summary>
        /// The length of just the data payload that must succeed the address, when writing.
        /// </summary>
        /// <seealso cref="BootloaderPayloadLength"/>
        public const int BootloaderDataLength = BootloaderPayloadLength - BootloaderAddressLength;
        
        /// <summary>
        /// Checks the response block that is returned from the <b>FirmwareResp</b> BLE command for a recognized item in the dictionary.
        /// </summary>
        /// <param name="block">The byte block returned from <seealso cref="BLE.FirmwareUpdate(string, string, string)"/>.</param>
        /// <returns>If a name is not recognized, <seealso langword="null"/> is returned.</returns>
        public static string? ParseFirmwareNameFromFirmwareRespBlock(byte[] block)
        {
            // The range 1..10 takes indices 1 through 9, so byte 0 is skipped and exactly nine
            // bytes are kept to match the nine-byte keys below. A block shorter than ten bytes
            // yields fewer bytes and can never match.
            var section = block.Take(1..10)
                .ToArray();
            // Byte array keys compare by reference in a dictionary lookup, so each entry is
            // scanned and compared by content instead.
            foreach (var (pattern, name) in FirmwareNames)
            {
                if(section.SequenceEqual(pattern))
                    return name;
            }
            // Reached for any unrecognized name, including blocks too short to hold one.
            return null;
        }

        /// <summary>
        /// Checks the response block that is returned from the <b>FirmwareResp</b> BLE command for a recognized ASCII character block.
        /// </summary>
        /// <param name="block">The byte block returned from <seealso cref="BLE.FirmwareUpdate(string, string, string)"/>.</param>
        /// <returns>The parsed firmware version in a string format.</returns>
        public static string ParseFirmwareVersionFromFirmwareRespBlock(byte[] block)
        {
            // Starting at index 11, only every other byte is kept (indices 11, 13, 15 and so on),
            // and each is read as one character. The text is cut at the first space. With no
            // space, the whole string is returned, and a block of eleven bytes or fewer gives an
            // empty string.
            return block.Skip(11)
                .Select((b, i) => (b, i))
                .Where(x => x.i % 2 == 0)
                .Aggregate("", (current, x) => current + (char)x.b)
                .Split(" ")
                .First();
        }

        /// <summary>
        /// A readonly dictionary that holds the firmware name buffer array.
        /// </summary>
        private static readonly Dictionary<byte[], string> FirmwareNames = new()
        {
            { [0x31, 0x34, 0x36, 0x34, 0x49, 0x34, 0x50, 0x34, 0x20], "E16IP" },
            { [0x31, 0x34, 0x36, 0x34, 0x50, 0x34, 0x47, 0x34, 0x20], "E16PG" },
            { [0x31, 0x34, 0x37, 0x34, 0x49, 0x34, 0x50, 0x34, 0x20], "K17IP" },
            { [0x31, 0x34, 0x39, 0x34, 0x30, 0x34, 0x36, 0x34, 0x20], "K1906" },
            { [0x23, 0x00, 0x03, 0x30, 0x8C, 0x00, 0x8D, 0x01, 0x8F], "TB410" },
            { [0x54, 0x34, 0x42, 0x34, 0x49, 0x34, 0x50, 0x34, 0x20], "4TBIP" },
            { [0x54, 0x34, 0x42, 0x34, 0x49, 0x34, 0x4E, 0x34, 0x20], "4TBIN" },
            { [0x22, 0x30, 0x8C, 0x00, 0x8D, 0x01, 0x8F, 0x01, 0x90], "TVPRE" },
            { [0x49, 0x34, 0x4F, 0x34, 0x53, 0x34, 0x4B, 0x34, 0x20], "KIOSK" },
            { [0x31, 0x34, 0x39, 0x34, 0x30, 0x34, 0x32, 0x34, 0x20], "K1902" },
            { [0x31, 0x34, 0x36, 0x34, 0x54, 0x34, 0x46, 0x34, 0x20], "E16TF" },
        };

        /// <summary>
        /// Returns a byte array of the given size, with each position alternating between 0x55 and 0xAA.
        /// </summary>
        /// <param name="size">The size of the array to return.</param>
        /// <returns>The generated array.</returns>
        public static byte[] GetEmptyPayloadBytes(int size)
        {
            // For example, size 4 gives 0x55, 0xAA, 0x55, 0xAA. Size 0 gives an empty array, and a
            // negative size throws from Enumerable.Range.
            return Enumerable.Range(0, size)
                .Select(i => (byte)(i % 2 == 0 ? 0x55 : 0xAA))
                .ToArray();
        
        }
    }
}
