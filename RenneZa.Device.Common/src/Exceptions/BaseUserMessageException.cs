/*
 * Common base type that carries only a message, so callers can catch these exceptions together.
 */
namespace RenneZa.Device.Common.Exceptions;

public class BaseUserMessageException : Exception
{
    public BaseUserMessageException(string message) : base(message)
    {
    }
}
