/*
 * Adds an extension method that reads a whole stream asynchronously into a new byte array via an
 * in-memory buffer.
 */
using System.IO;
using System.Threading.Tasks;

namespace RenneZa.Device.MK64
{
    public static class StreamExtensions
    {
        public static async Task<byte[]> ConvertStreamToByteArray(this Stream stream)
        {
            using var memoryStream = new MemoryStream();
            // Copies from the stream's current position to its end, so bytes read earlier are not
            // included.
            await stream.CopyToAsync(memoryStream);
            return memoryStream.ToArray();
        }
    }
}
