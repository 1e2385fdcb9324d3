/*
 * True only when the family string equals "VIKMX" exactly, case-sensitive.
 */
namespace RenneZa.Device.Common;

public class XSeriesValidator : IXSeriesValidator
{
    public bool IsDeviceFamily(IDevice device)
    {
        return device.Family == DeviceFamily.VIKMX.ToString();
    }
}
