namespace RenneZa.Device.Common.Exceptions;

public class UserAlreadyConnectedException : BaseUserMessageException
{
    public UserAlreadyConnectedException(string ipAddressConnected)
        : base($"{ipAddressConnected} is already connected")
    {
    }
}
