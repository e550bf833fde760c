/*
 * Holds a named map area whose outline arrives as WKT polygon text. ParseWKT turns that text into
 * Points, so it must run after WKT is set and before Points is read. Colour looks up a fixed fill
 * colour by CategoryID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;
namespace LanneTo.Models
{
    public class Area
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string WKT { get; set; }
        public int CategoryID { get; set; }
        public Color Colour
        {
            get
            {
                // A CategoryID missing from the table, such as 3, throws KeyNotFoundException.
                return colours[CategoryID];
            }
        }
        public List<Point> Points { get; set; }

        private static Dictionary<int, Color> colours = new Dictionary<int, Color>()
		{
			{ 1, Color.FromHex("CFA4FF") },
			{ 10, Color.FromHex("CFA4FF") },
			{ 2, Color.FromHex("FF0000") },
			{ 11, Color.FromHex("00FF00") },
			{ 12, Color.FromHex("0000FF") }
		};

        public Area()
        {
            Points = new List<Point>();
        }

        public void ParseWKT()
        {
            Points = new List<Point>();
            // WKT is overwritten with the stripped text. For example, "polygon((1 2, 3 4))"
            // becomes "1 2, 3 4", giving points (1,2) and (3,4).
            WKT = WKT.ToUpper().Replace("POLYGON((", "").Replace(")", "");
            var coords = WKT.Split(',');
            foreach (string str in coords)
            {
                string[] xy = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                double x;
                // A value that fails to parse leaves 0, and a pair with only one number throws on
                // xy[1].
                Double.TryParse(xy[0], NumberStyles.Any, CultureInfo.InvariantCulture, out x);
                double y;
                Double.TryParse(xy[1], NumberStyles.Any, CultureInfo.InvariantCulture, out y);
                Points.Add(new Point(x, y));
            }
        }
    }
}
