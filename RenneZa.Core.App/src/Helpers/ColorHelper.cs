using Avalonia.Media;
using System;

namespace RenneZa.Core.App.Helpers
{
    public static class ColorHelper
    {
        /// <summary>
        /// The 0.5 cut-off picks black or white. Mid grey (128,128,128) has luminance of about
        /// 0.216, so it gets white text.
        /// </summary>
        public static Color GetOptimalForeground(Color backgroundColor)
        {
            // Get luminance of the background color
            double luminance = GetLuminance(backgroundColor);

            // Determine contrast based on luminance
            return luminance > 0.5 ? Color.FromRgb(0, 0, 0) : Color.FromRgb(255, 255, 255);
        }

        /// <summary>
        /// The weights add up to 1, so the result runs from 0 for black to 1 for white.
        /// </summary>
        private static double GetLuminance(Color color)
        {
            // Normalize RGB to 0-1
            double r = color.R / 255.0;
            double g = color.G / 255.0;
            double b = color.B / 255.0;

            // Apply gamma correction to each channel
            r = r <= 0.03928 ? r / 12.92 : Math.Pow((r + 0.055) / 1.055, 2.4);
            g = g <= 0.03928 ? g / 12.92 : Math.Pow((g + 0.055) / 1.055, 2.4);
            b = b <= 0.03928 ? b / 12.92 : Math.Pow((b + 0.055) / 1.055, 2.4);

            // Calculate perceived brightness (0 to 1) using luminance formula
            return 0.2126 * r + 0.7152 * g + 0.0722 * b;
        }
    }
}
