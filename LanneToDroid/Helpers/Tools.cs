/*
 * Treats a device as a tablet when its physical screen diagonal is at least six inches.
 */
using System;
using Android.Content;
using Android.Util;

namespace LanneTo.Droid.Helpers
{
    public class Tools
    {
        public static bool IsTabletDevice(Context context)
        {
            DisplayMetrics metrics = context.Resources.DisplayMetrics;
            float widthInInches = (metrics.WidthPixels / metrics.Xdpi);
            float heightInInches = (metrics.HeightPixels / metrics.Ydpi);

            // Example: 1080×1920 pixels at 420 dpi gives about 2.57 × 4.57 inches, a diagonal of
            // about 5.24, so the device is not a tablet.
            return Math.Sqrt(
                       (Math.Pow(widthInInches, 2.0))
                     + (Math.Pow(heightInInches, 2.0)))
                        >= 6.0;
        }

    }
}
