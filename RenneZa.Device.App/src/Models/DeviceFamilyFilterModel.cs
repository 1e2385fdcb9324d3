using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Device.App.Enums;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models
{
    /// <summary>
    /// Represents a filter option for device family selection.
    /// </summary>
    public partial class DeviceFamilyFilterModel : ObservableObject
    {
        #region Properties

        /// <summary>
        /// Gets the device family type.
        /// </summary>
        public DeviceFamilyType DeviceFamily { get; }

        /// <summary>
        /// Gets the display name for this family.
        /// </summary>
        public string DisplayName => GetDisplayName(DeviceFamily);

        /// <summary>
        /// Gets the image source for this family.
        /// </summary>
        public string ImageSource => GetImageSource(DeviceFamily);

        /// <summary>
        /// Gets the tooltip for this family.
        /// </summary>
        public string Tooltip => GetTooltip(DeviceFamily);

        public string Name => DisplayName;

        /// <summary>
        /// Whether devices of this family are listed.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected = true;

        /// <summary>
        /// The families the devices report (DiscoveredDevice.Family) that belong to this filter.
        /// </summary>
        public IEnumerable<DeviceFamily> DeviceFamilies => DeviceFamily switch
        {
            DeviceFamilyType.MK64 => [Common.DeviceFamily.VIK01, Common.DeviceFamily.VIK02, Common.DeviceFamily.PIP],
            _ => []
        };

        /// <summary>
        /// Gets the simple one-line description.
        /// </summary>
        [ObservableProperty]
        private string _simpleDescription = null!;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceFamilyFilterModel"/> class.
        /// </summary>
        /// <param name="deviceFamily">The device family type.</param>
        public DeviceFamilyFilterModel(DeviceFamilyType deviceFamily)
        {
            DeviceFamily = deviceFamily;
            // SimpleDescription starts as the same text as Tooltip. DeviceFamily is get-only, so
            // Tooltip never changes, but SimpleDescription can be set to something else later.
            SimpleDescription = GetTooltip(deviceFamily);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// DisplayName, ImageSource and Tooltip each switch on the family separately. A new family
        /// needs a case in all three, or it shows the "Unknown" fallbacks.
        /// </summary>
        private static string GetDisplayName(DeviceFamilyType deviceFamily)
        {
            return deviceFamily switch
            {
                DeviceFamilyType.E32 => "Existing-64",
                DeviceFamilyType.MK64 => "MK-64",
                _ => "Unknown"
            };
        }

        private static string GetImageSource(DeviceFamilyType deviceFamily)
        {
            // Families that match no case get the logo icon, so the image path is never empty.
            return deviceFamily switch
            {
                DeviceFamilyType.E32 => "Media/Icons/controller-512x512.png",
                DeviceFamilyType.MK64 => "Media/Icons/device-mk64-http-512x512.png",
                _ => "Media/Icons/mklative_logo.ico"
            };
        }

        private static string GetTooltip(DeviceFamilyType deviceFamily)
        {
            return deviceFamily switch
            {
                DeviceFamilyType.E32 => "Existing-64 unit using APMB",
                DeviceFamilyType.MK64 => "MK-64 unit using HTTP REST API",
                _ => "Unknown Device"
            };
        }
        #endregion
    }
}
