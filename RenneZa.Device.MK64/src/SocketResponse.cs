/*
 * Bundles a byte buffer with a separate length; nothing here ties Length to Data's size.
 */
namespace RenneZa.Device.MK64
{
    public class SocketResponse
    {
        public int Length;
        public byte[] Data;
    }
}
