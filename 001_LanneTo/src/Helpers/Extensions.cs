using System;

namespace LanneTo.Helpers
{
    public static class Extensions
    {
        public static string ToJsonDateTime(this DateTime dateTime)
        {
            // No zone or offset suffix is written and fractional seconds are dropped.
            return dateTime.ToString("yyyy-MM-ddTHH:mm:ss");
        }
        public static double Clamp(this double self, double min, double max)
        {
            // If min is greater than max, the result is always max.
            return Math.Min(max, Math.Max(self, min));
        }
    }
}
