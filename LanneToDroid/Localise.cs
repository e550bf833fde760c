using System;
using System.Globalization;
using System.Threading;
using Android.Content.Res;
using LanneTo.Droid;
using Java.Net;
using Java.Util;
using Xamarin.Forms;

[assembly: Dependency(typeof(Localise))]
namespace LanneTo.Droid
{
    public class Localise : ILocalise
    {
        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }

        /// <summary>
        /// Maps the Android default locale to a .NET culture. It tries the full tag first, then the
        /// bare language, then "en".
        /// </summary>
        public CultureInfo GetCurrentCultureInfo()
        {
            string netLanguage = "en";
			
			Locale locale = Java.Util.Locale.Default;
			// Android uses underscores, as in pt_BR, while .NET expects hyphens.
			var language = locale.ToString().Replace("_", "-"); // turns pt_BR into pt-BR
			netLanguage = AndroidToDotnetLanguage(language);

            CultureInfo ci = null;
            try
			{
				ci = new CultureInfo(netLanguage);
			}
			catch(CultureNotFoundException) 
			{
				// Android locale not valid .NET culture (eg. "en-ES" : English in Spain) 
				// fallback to first characters, in this case "en"
				try 
				{
					// Falls back to the language part alone, so a pair like en-ES that .NET lacks
					// becomes en.
					var fallback = ToDotnetFallbackLanguage(new PlatformCulture(netLanguage));
					ci = new CultureInfo(fallback);
				} 
				catch(CultureNotFoundException) 
				{
					ci = new CultureInfo("en");
				}
			}
			return ci;
        }
		
		/// <summary>
        ///     Converts Android language codes that are not supported .NET cultures to their closest equivalents
        /// </summary>
        string AndroidToDotnetLanguage(string androidLanguage) 
        {
			var netLanguage = androidLanguage;
			//certain languages need to be converted to CultureInfo equivalent
			switch (androidLanguage) 
			{
				case "ms-BN":   // "Malaysian (Brunei)" not supported .NET culture
				case "ms-MY":   // "Malaysian (Malaysia)" not supported .NET culture
				case "ms-SG":   // "Malaysian (Singapore)" not supported .NET culture
					netLanguage = "ms"; // closest supported
					break;
				case "in-ID":  // "Indonesian (Indonesia)" has different code in  .NET
					netLanguage = "id-ID"; // correct code for .NET
					break;
				case "gsw-CH":  // "Schwiizertüütsch (Swiss German)" not supported .NET culture
					netLanguage = "de-CH"; // closest supported
					break;
			}
			return netLanguage;
        }
		
		string ToDotnetFallbackLanguage(PlatformCulture platCulture) {
			var netLanguage = platCulture.LanguageCode; // use the first part of the identifier (two chars, usually);
			switch (platCulture.LanguageCode) {
				case "gsw":
					netLanguage = "de-CH"; // equivalent to German (Switzerland) for this app
					break;
			}
			return netLanguage;
        }

		/// <summary>
		/// Returns null instead of throwing when the code is not a known culture.
		/// </summary>
		public CultureInfo GetCultureInfo(string languageCode) 
		{
			CultureInfo ci = null;
            try
			{
				ci = new CultureInfo(languageCode);
			}
			catch(CultureNotFoundException) 
			{
				ci = null;
			}

			return ci;
		}
    }
}
