/*
 * True only when the family string is exactly "ZSERIES", case-sensitive.
 */
namespace RenneZa.Device.Common;

public class ZSeriesValidator : IZSeriesValidator
{
    public bool IsDeviceFamily(IDevice device)
    {
        return device.Family == DeviceFamily.ZSERIES.ToString();
    }
}
