using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Comparers
{
    /// <summary>
    /// Provides predefined comparers for sorting device IP addresses.
    /// </summary>
    public static class IpAddressComparers
    {
        public static readonly IComparer StandardDeviceIpComparer = new CustomIpAddressComparer();
    }

    /// <summary>
    /// Custom comparer for sorting IP addresses of devices.
    /// </summary>
    public class CustomIpAddressComparer : IComparer
    {
        /// <summary>
        /// Compares two device IP addresses to determine their sort order.
        /// </summary>
        /// <param name="x">The first device to compare.</param>
        /// <param name="y">The second device to compare.</param>
        /// <returns>
        ///  A signed integer that indicates the relative values of the two devices:
        ///  - Less than 0: x is considered to be first.
        ///  - Zero: Both are considered equal.
        ///  - Greater than 0: x is considered to come after y.
        /// </returns>
        public int Compare(object? x, object? y)
        {
            // Edit view models are unwrapped to their device so both kinds sort the same way.
            if (x is DeviceEditIPAddressViewModel vmX && y is DeviceEditIPAddressViewModel vmY)
            {
                x = vmX.DeviceModel;
                y = vmY.DeviceModel;
            }

            if (x is Models.DeviceModel deviceModelX && y is Models.DeviceModel deviceModelY)
            {
                y = deviceModelY.IpAddress;
                x = deviceModelX.IpAddress;
            }

            // A missing or non-string address sorts after the other item; two missing ones are equal.
            if (y is not string ipY)
            {
                return x is string ? -1 : 0;
            }
            if (x is not string ipX)
            {
                return 1;
            }

            // Compares references. Equal strings held in separate instances fall through and still
            // return 0 after parsing.
            if (x == y)
            {
                return 0;
            }

            // An address that does not parse sorts after a valid one; two such are equal.
            if (!IPAddress.TryParse(ipY, out IPAddress? addressY))
            {
                return IPAddress.TryParse(ipX, out _) ? -1 : 0;
            }

            if (!IPAddress.TryParse(ipX, out var addressX))
            {
                return 1;
            }

            byte[] bytesY = addressY.GetAddressBytes();
            byte[] bytesX = addressX.GetAddressBytes();

            // Only the shared length is compared, so an IPv4 (4 bytes) and an IPv6 (16 bytes)
            // address with equal leading bytes compare as 0.
            for (int i = 0; i < Math.Min(bytesX.Length, bytesY.Length); i++)
            {
                if (bytesY[i] > bytesX[i])
                {
                    return -1;
                }

                if (bytesY[i] < bytesX[i])
                {
                    return 1;
                }
            }

            return 0;
        }
    }
}
