/*
 * A user-message exception that passes its message through unchanged.
 */
namespace RenneZa.Device.Common.Exceptions;

public class InvalidConnectionMessageException : BaseUserMessageException
{
    public InvalidConnectionMessageException(string message)
        : base(message)
    {
    }
}
