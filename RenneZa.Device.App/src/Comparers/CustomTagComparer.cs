using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RenneZa.Device.App.Extensions;

namespace RenneZa.Device.App.Comparers
{
    /// <summary>
    /// Provides comparers for sorting devices by their tags.
    /// </summary>
    public static class TagComparer
    {
        public static readonly IComparer StandardDeviceTagComparer = new CustomDeviceTagComparer();
    }

    /// <summary>
    /// Comparer for sorting devices by their tags.
    /// </summary>
    public class CustomDeviceTagComparer : IComparer
    {
        /// <summary>
        /// Compares two device objects based on their tags to determine their sort order.
        /// </summary>
        /// <param name="x">The first device to compare.</param>
        /// <param name="y">The second device to compare.</param>
        /// <returns>
        /// A signed integer that indicates the relative values of the two devices:
        /// - Less than 0: x is sorted before y.
        /// - Zero: Both devices are equivalent in sorting order.
        /// - Greater than 0: x is sorted after y.
        /// </returns>

        public int Compare(object? x, object? y)
        {
            // Items that are not both devices compare as equal and keep no defined order.
            if (x is Models.DeviceModel deviceModelX && y is Models.DeviceModel deviceModelY)
            {
                // Copied to lists so tags can be compared by position.
                var tagsX = deviceModelX.Tags.GetOrEmpty().ToList();
                var tagsY = deviceModelY.Tags.GetOrEmpty().ToList();

                // Tags are compared pairwise by Sequence, in list order. The first differing
                // position decides, with the lower Sequence first.
                for (int i = 0; i < Math.Max(tagsX.Count, tagsY.Count); i++)
                {
                    // When one list is a prefix of the other, the device with more tags sorts
                    // first. For example, tags [1, 2] come before [1], and a device with no tags
                    // sorts last.
                    if (i >= tagsX.Count)
                    {
                        return 1;
                    }

                    if (i >= tagsY.Count)
                    {
                        return -1;
                    }


                    if (tagsX[i].Sequence > tagsY[i].Sequence)
                    {
                        return 1;
                    }

                    if (tagsX[i].Sequence < tagsY[i].Sequence)
                    {
                        return -1;
                    }
                }
            }

            return 0;
        }
    }
}
