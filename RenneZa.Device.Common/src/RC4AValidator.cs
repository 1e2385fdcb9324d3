/*
 * Treats a device as RC4A only when its Family equals "RC4A" exactly, with case significant.
 */
namespace RenneZa.Device.Common;

public class RC4AValidator : IRC4AValidator
{
    public bool IsDeviceFamily(IDevice device)
    {
        return device.Family == "RC4A";
    }
}
