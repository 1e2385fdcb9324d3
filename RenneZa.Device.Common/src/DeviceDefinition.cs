/*
 * Describes one device model: a required model name, an optional description and firmware name,
 * and a product code.
 */
namespace RenneZa.Device.Common
{
    public class DeviceDefinition
    {
        public required string ModelName { get; set; }
        public string? ProductDescription { get; set; }
        public string? FirmwareName { get; set; }
        public byte ProductCode { get; set; }
    }
}
