using System;
using System.Globalization;
using EvsaLio.Datatier;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio
{
    public static class Formatters
    {
        /// <summary>
        /// A route stop's time ("HH:mm", 24-hour) as "h:mm AM"; condensed drops the space and the "M"
        /// ("2:30P"). An unset time reads "not set" for reference data and "" otherwise; an
        /// unreadable one is shown as it is.
        /// </summary>
        public static string FormatTimeString(string time, bool isTrackingReferenceData = false, bool condensed = true)
        {
            if (string.IsNullOrWhiteSpace(time))
                return isTrackingReferenceData ? "not set" : "";

            if (!DateTime.TryParseExact(time.Trim(), new[] { "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                return time;

            return condensed
                ? parsed.ToString("h:mm", CultureInfo.InvariantCulture) + parsed.ToString("tt", CultureInfo.InvariantCulture).Substring(0, 1)
                : parsed.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A millisecond timestamp as the locale's short date and the current timezone's local time.
        /// </summary>
        public static string FormatTimestamp(string localeCode, long timestamp)
        {
            if (timestamp == Constants.nullTimestamp)
                return "";

            var local = Datatier.Utils.TimestampToDateTime(Timezones.GetCurrentTimezone().GetLocalizedTime(timestamp));
            return local.ToString(Locales.GetLocale(localeCode).ShortDateFormat + " h:mm tt", CultureInfo.InvariantCulture);
        }
    }
}
