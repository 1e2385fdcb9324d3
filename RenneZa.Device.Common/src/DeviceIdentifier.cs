/*
 * InterrogateDevice takes an IDevice and returns this same instance, so GetFirmwareCode can be
 * chained onto the call.
 */
namespace RenneZa.Device.Common
{
    public class DeviceIdentifier
    {
        private string FirmwareCode;

        public DeviceIdentifier InterrogateDevice(IDevice device)
        {
            //Lets Pretend we're actually connecting to the device = )
            if(device.DisplayName.Contains("Vik02") == true)
            {

            }
            return this;
        }

        public string GetFirmwareCode()
        {
            return "";
        }
    }
}
