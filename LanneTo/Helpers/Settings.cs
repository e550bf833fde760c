/*
 * Reads and writes app preferences in the cross-platform settings store, mostly keyed by each
 * property's own name. Language changes are applied to the resource culture as soon as they are
 * stored. Helpers also adjust the number format, derive a time-zone value from the local zone, and
 * store a notification payload as a JSON string.
 */
using System;
using System.Collections.Generic;
using LanneTo.Models;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Newtonsoft.Json;
using System.Globalization;


namespace LanneTo.Helpers
{
    /// <summary>
    /// This is the Settings static class that can be used in your Core solution or in any
    /// of your client applications. All settings are laid out the same exact way with getters
    /// and setters. 
    /// </summary>
    public static class Settings
    {

        private const string SettingsKey = "settings_key";
        private static readonly string SettingsDefault = string.Empty;

        #region Setting Constants

        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }

        #endregion

        public static string GeneralSettings
        {
            get
            {
                // Returns an empty string until a value has been written under this key.
                return AppSettings.GetValueOrDefault(SettingsKey, SettingsDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(SettingsKey, value);
            }
        }

        public static string LanguageCode
        {
            get => CrossSettings.Current.GetValueOrDefault(nameof(LanguageCode), null);
            set
            {
                // The code is stored before SetupCulture runs because SetupCulture reads it back
                // through this getter.
                CrossSettings.Current.AddOrUpdateValue(nameof(LanguageCode), value);

                SetupCulture();
            }
        }

        public static void SetupCulture()
        {
            // English until a language code has been stored.
            LanneTo.Resx.AppResources.Culture = new CultureInfo(LanguageCode ?? "en");
        }

        /// <summary>
        /// Clones the current UI culture, changes only its decimal separator to ".", and makes the
        /// clone the default culture for threads.
        /// </summary>
        public static void ForceDecimalSeparator()
        {
            var customCulture = (CultureInfo)System.Globalization.CultureInfo.CurrentUICulture.Clone();
            customCulture.NumberFormat.NumberDecimalSeparator = ".";

            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = customCulture;
        }

        public static string MapCode
        {
            get => CrossSettings.Current.GetValueOrDefault(nameof(MapCode), null); set => CrossSettings.Current.AddOrUpdateValue(nameof(MapCode), value);
        }

        public static bool ShowVehicleAreas
        {
            get => CrossSettings.Current.GetValueOrDefault(nameof(ShowVehicleAreas), false);
            set => CrossSettings.Current.AddOrUpdateValue(nameof(ShowVehicleAreas), value);
        }

        public static int SellaliaTimeZone
        {
            get
            {
                // The cast truncates fractional offsets: +5.5 hours becomes 5.
                var sellaliaTimeZone = (int)TimeZoneInfo.Local.BaseUtcOffset.TotalHours;
                var standardName = TimeZoneInfo.Local.StandardName;
                var displayName = TimeZoneInfo.Local.DisplayName;

                // A CET standard name overrides the offset and gives 21, which the next check
                // leaves unchanged.
                if (standardName == "CET")
                {
                    sellaliaTimeZone = 21;
                }

                // Offsets below 20 are shifted down by 2. For example, +3 returns 1 and UTC
                // returns -2.
                if (sellaliaTimeZone < 20)
                {
                    sellaliaTimeZone -= 2;
                }

                return sellaliaTimeZone;
            }
        }

        public static NotificationPayload NotificationPayload
        {
            get
            {
                var notificationPayloadString = CrossSettings.Current.GetValueOrDefault("Notification", null);
                // Returns null when no payload has been stored or the stored string is empty.
                if (string.IsNullOrEmpty(notificationPayloadString))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<NotificationPayload>(notificationPayloadString);
            }
            // A null value is stored as the JSON text "null", which the getter deserializes back
            // to null.
            set => CrossSettings.Current.AddOrUpdateValue("Notification", JsonConvert.SerializeObject(value));
        }
    }
}
