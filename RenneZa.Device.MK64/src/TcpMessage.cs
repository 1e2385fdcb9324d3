/*
 * Carries a text message alongside a byte array; the constructor stores both as given, without
 * checking either.
 */
namespace RenneZa.Device.MK64
{
    public class TcpMessage
    {
        public TcpMessage(string message, byte[] bytes)
        {
            Message = message;
            Bytes = bytes;
        }
        public string Message { get; set; }
        public byte[] Bytes { get; set; }
    }    
}
