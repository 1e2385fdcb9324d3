/*
 * IsDeviceFamily tells whether a device belongs to an implementer's family; the three empty
 * subinterfaces add no members, only distinct types.
 */
namespace RenneZa.Device.Common
{
    public interface IDeviceValidator
    {
        bool IsDeviceFamily(IDevice device);
    }

    public interface IRC4AValidator : IDeviceValidator
    {
    }

    public interface IXSeriesValidator : IDeviceValidator
    {
    }

    public interface IZSeriesValidator : IDeviceValidator
    {
    }
}
