using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace LanneTo
{
    /// <summary>
    /// Turns push notifications on for a signed-in user; each platform registers its own.
    /// </summary>
    public interface ISellaliaNotify
    {
        void EnableNotification(string userName);
    }

    /// <summary>
    /// Reads and sets the device language; each platform registers its own.
    /// </summary>
    public interface ILocalise
    {
        void SetLocale(CultureInfo ci);
        CultureInfo GetCurrentCultureInfo();
        CultureInfo GetCultureInfo(string languageCode);
    }

    /// <summary>
    /// Splits a platform culture name such as "pt-BR" (or "pt_BR") into its language part.
    /// </summary>
    public class PlatformCulture
    {
        public string LanguageCode { get; }

        public PlatformCulture(string platformCultureString)
        {
            LanguageCode = platformCultureString.Replace("_", "-").Split('-')[0];
        }
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// True when the device reports a portrait orientation.
        /// </summary>
        public static bool IsOrientationPortrait()
        {
            return Device.Info.CurrentOrientation.IsPortrait();
        }
    }
}
