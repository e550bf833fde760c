/*
 * Checks helper rules directly, without starting the app. It covers WKT parsing into Area points,
 * SellaliaTimeZone derived from TZ, OLE date conversion and range display in Tools, range edits on
 * ObservableCollectionFast, WaveHeader writing and reading, and ToJsonDateTime under other
 * cultures. The assembly attribute turns off parallel runs for the whole test assembly. This
 * matters because tests change process-wide state such as TZ, CurrentCulture and the shared device
 * and settings. Tests here that change such state restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using LanneTo.Helper;
using LanneTo.Helpers;
using LanneTo.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanneTo.Tests
{
    /// <summary>
    /// The rules the jobs rest on that need neither the platform nor the server.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void AreaParsesWktPolygonIntoLongitudeLatitudePoints()
        {
            // The keyword is lowercase, the spacing after commas varies, and one coordinate is
            // "x". The expected points keep the written order, longitude then latitude, and turn
            // "x" into 0.0.
            var area = new Area { WKT = "polygon((28.05 -26.1, 28.06 -26.1,28.06 -26.2, x -26.2))" };
            area.ParseWKT();

            Assert.Equal(new[] { (28.05, -26.1), (28.06, -26.1), (28.06, -26.2), (0.0, -26.2) }, area.Points.Select(p => (p.X, p.Y)));
        }

        /// <summary>
        /// The value is the whole-hour UTC offset minus 2. For example, UTC+2 gives 0, UTC-3 gives
        /// -5, and UTC+5:30 drops the half hour, so 5 - 2 = 3.
        /// </summary>
        [Theory]
        [InlineData("Africa/Johannesburg", 0)]
        [InlineData("America/Sao_Paulo", -5)]
        [InlineData("Asia/Kolkata", 3)]
        public void SellaliaTimeZoneIsTheWholeHourOffsetLessTwo(string zone, int expected)
        {
            var before = Environment.GetEnvironmentVariable("TZ");
            try
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                // TimeZoneInfo caches the local zone, so the cache must be cleared for the new TZ
                // to be read.
                TimeZoneInfo.ClearCachedData();
                Assert.Equal(expected, Settings.SellaliaTimeZone);
            }
            finally
            {
                // Setting the saved value back, even null, which removes the variable, and
                // clearing the cache again keeps later tests on the original zone.
                Environment.SetEnvironmentVariable("TZ", before);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ToolsConvertOleDatesAndDisplayRanges()
        {
            // In an OLE date the whole part counts days and the fraction is the time of day, so
            // 43831.5 is noon on the asserted day.
            var noon = Tools.OAtoDateTime(43831.5);
            Assert.Equal(new DateTime(2020, 1, 1, 12, 0, 0), noon);
            Assert.Equal(45123.75, Tools.ParseDouble("45123.75"));

            Assert.Equal("01 Jan 2020 12:00", Tools.DateTimeDisplay(noon));
            // When the range ends on the same day, only the end time is shown. Adding 20 hours
            // crosses midnight, so the full end date appears. A null end leaves a trailing " - ".
            Assert.Equal("01 Jan 2020 12:00 - 13:30", Tools.DateRangeDisplay(noon, noon.AddMinutes(90)));
            Assert.Equal("01 Jan 2020 12:00 - 02 Jan 2020 08:00", Tools.DateRangeDisplay(noon, noon.AddHours(20)));
            Assert.Equal("01 Jan 2020 12:00 - ", Tools.DateRangeDisplay(noon, null));
            Assert.Equal("01 Jan 2020 - 07 Jan 2020", Tools.DateRangeDisplayNoTime(noon, noon.AddDays(6)));
        }

        [Fact]
        public void ObservableCollectionFastEditsRangesInOrderWithOneReset()
        {
            // AddRange(1, …) inserts at index 1, between "root" and "next".
            var list = new ObservableCollectionFast<string>(new List<string> { "root", "next" });
            var events = new List<NotifyCollectionChangedAction>();
            list.CollectionChanged += (s, e) => events.Add(e.Action);

            list.AddRange(1, new[] { "a", "b", "c" });
            Assert.Equal(new[] { "root", "a", "b", "c", "next" }, list);

            // The removal skips "missing" without error and removes items whatever order they are
            // given in.
            list.RemoveRange(new[] { "b", "missing", "a" });
            Assert.Equal(new[] { "root", "c", "next" }, list);
            // Each range edit raises exactly one Reset, with no per-item Add or Remove events.
            Assert.Equal(new[] { NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset }, events);
        }

        [Fact]
        public void WaveHeaderWrittenForSamplesReadsBackTheirFormat()
        {
            var samples = new byte[] { 1, 2, 3, 4, 5, 6 };
            // Six bytes at 16 bits and one channel make three samples at 8000 Hz.
            var wav = WaveHeader.WriteWaveHeaderToStream(samples, 8000, 16, 1);

            var header = WaveHeader.FromBytes(wav);
            Assert.Equal((WaveHeader.AudioFormat.PCM, (ushort)1, 8000, (ushort)16), (header.Format, header.Channels, header.SampleRate, header.BitDepth));
            // The data follows the standard 44-byte header, and bytes 40 to 43 hold its length, 6.
            Assert.Equal(44, WaveHeader.FindIndexOfData(wav, samples));
            Assert.Equal(samples.Length, BitConverter.ToInt32(wav, 40));

            // A header made from the read format describes the same data.
            Assert.Equal(wav.Take(44), header.ToBytes(samples.Length / 2).Select(b => b));

            // Written over the first 44 bytes of a file, the header describes the bytes after them.
            var file = System.IO.Path.GetTempFileName();
            // The 44 zero bytes reserve room that WriteWaveHeaderToAudio overwrites. The result
            // must match the header written in memory byte for byte.
            System.IO.File.WriteAllBytes(file, new byte[44].Concat(samples).ToArray());
            WaveHeader.WriteWaveHeaderToAudio(file, 8000, 16, 1);
            Assert.Equal(wav, System.IO.File.ReadAllBytes(file));
            System.IO.File.Delete(file);
        }

        [Fact]
        public void JsonDatesAreGregorianWithColonsWhateverTheCulture()
        {
            var before = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                // The th-TH culture defaults to the Thai Buddhist calendar, and fi-FI uses a dot
                // as its time separator. Either would change the text if the conversion followed
                // the current culture.
                foreach (var culture in new[] { "th-TH", "fi-FI" })
                {
                    System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(culture);
                    Assert.Equal("2026-12-02T15:30:00", new DateTime(2026, 12, 2, 15, 30, 0).ToJsonDateTime());
                }
            }
            finally
            {
                // The previous culture is restored even when an assertion fails.
                System.Globalization.CultureInfo.CurrentCulture = before;
            }
        }
    }
}
