using System;

namespace LanneTo.Helpers
{
    public static class Extensions
    {
        public static string ToJsonDateTime(this DateTime dateTime)
        {
            // No zone or offset suffix is written and fractional seconds are dropped. The invariant
            // culture keeps the Gregorian year and the colon whatever the device's culture.
            return dateTime.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }
        public static double Clamp(this double self, double min, double max)
        {
            // If min is greater than max, the result is always max.
            return Math.Min(max, Math.Max(self, min));
        }
    }
}
