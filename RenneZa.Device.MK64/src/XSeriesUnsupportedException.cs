/*
 * Exception that carries only a message, with no extra state or inner exception.
 */
namespace RenneZa.Device.MK64;


public class XSeriesUnsupportedException : Exception
{
    public XSeriesUnsupportedException(string message) : base(message)
    {
    }
}
