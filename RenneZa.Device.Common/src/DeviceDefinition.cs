using ArpLookup;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Net.Http;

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
