using System;
using System.Collections;
using System.Collections.Generic;
using RenneZa.Device.App.Extensions;

namespace RenneZa.Device.App.Comparers
{
    public class VersionComparer
    {
        public static readonly IComparer CustomDeviceVersionComparer = new CustomDeviceVersionComparer();
    }

    /// <summary>
    /// Comparer for sorting devices based on their software version status.
    /// Devices with outdated software are sorted before those with up-to-date software.
    /// </summary>
    public class CustomDeviceVersionComparer : IComparer
    {
        /// <summary>
        /// Compares two device objects based on their software version status.
        /// </summary>
        /// <param name="x">The first device to compare.</param>
        /// <param name="y">The second device to compare.</param>
        /// <returns>
        /// A signed integer that indicates the relative values of the two devices:
        /// - Less than 0: x has outdated software and y does not.
        /// - Zero: Both devices have the same software update status.
        /// - Greater than 0: x has up-to-date software and y has outdated software.
        /// </returns>
        public int Compare(object? x, object? y)
        {
            if (x is Models.DeviceModel deviceModelX && y is Models.DeviceModel deviceModelY)
            {
                // Operands are swapped so outdated devices (true) come first:
                // false.CompareTo(true) is -1, putting outdated x before current y.
                int statusComparison = deviceModelY.IsSoftwareOutdated.CompareTo(deviceModelX.IsSoftwareOutdated);
                if (statusComparison != 0) return statusComparison;

                // Within the same status, firmware decides first, then middleware, both ascending.
                int firmwareComparison = CompareVersionStrings(deviceModelX.FirmwareVersion, deviceModelY.FirmwareVersion);
                if (firmwareComparison != 0) return firmwareComparison;

                return CompareVersionStrings(deviceModelX.MiddlewareVersion, deviceModelY.MiddlewareVersion);
            }
            return 0;
        }

        private int CompareVersionStrings(string? version1, string? version2)
        {
            if (version1 == null && version2 == null) return 0;
            // A missing version sorts before any present one.
            if (version1 == null) return -1;
            if (version2 == null) return 1;

            // Strips every R and V anywhere in the string, e.g. "V1.2.3" becomes "1.2.3".
            string cleanedVersion1 = version1.Replace("R", "").Replace("V", "");
            string cleanedVersion2 = version2.Replace("R", "").Replace("V", "");

            // Both must parse as Version, which needs two to four numeric parts. Then "1.10" sorts
            // after "1.9".
            if (Version.TryParse(cleanedVersion1, out Version? v1) && Version.TryParse(cleanedVersion2, out Version? v2))
            {
                return v1.CompareTo(v2);
            }

            // Used when either fails to parse, e.g. a single part like "5". Ordinal order puts
            // "10" before "9".
            return string.Compare(cleanedVersion1, cleanedVersion2, StringComparison.OrdinalIgnoreCase);
        }
    }
}
