using System;
using System.Globalization;

namespace LanneTo.Helper
{
    /// <summary>
    /// Date conversion and display helpers shared by the pages and view models.
    /// </summary>
    public static class Tools
    {
        const string DateFormat = "dd MMM yyyy";
        const string TimeFormat = "HH:mm";

        /// <summary>
        /// Converts an OLE Automation date (days since 30 Dec 1899) to a DateTime, e.g. 43831.5
        /// gives noon on 1 Jan 2020.
        /// </summary>
        public static DateTime OAtoDateTime(double oaDate)
        {
            return DateTime.FromOADate(oaDate);
        }

        public static string DateTimeDisplay(DateTime dateTime)
        {
            return dateTime.ToString(DateFormat + " " + TimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An end on the start's day shows only its time; an open end leaves the range open.
        /// </summary>
        public static string DateRangeDisplay(DateTime? start, DateTime? end)
        {
            if (start == null)
                return "";
            var text = DateTimeDisplay(start.Value) + " - ";
            if (end == null)
                return text;
            return text + end.Value.ToString(end.Value.Date == start.Value.Date ? TimeFormat : DateFormat + " " + TimeFormat, CultureInfo.InvariantCulture);
        }

        public static string DateRangeDisplayNoTime(DateTime? start, DateTime? end)
        {
            if (start == null)
                return "";
            var text = start.Value.ToString(DateFormat, CultureInfo.InvariantCulture) + " - ";
            return end == null ? text : text + end.Value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a number written with "." as the decimal mark whatever the device culture; text
        /// that is not a number gives 0.
        /// </summary>
        public static double ParseDouble(string value)
        {
            double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double result);
            return result;
        }
    }
}
