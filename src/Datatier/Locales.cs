/*
 * Holds three locale definitions, built once in the static constructor, plus a current locale code
 * that starts as US. Looking up a locale by code falls back to the US locale and logs a warning
 * when the code is null or unknown. Country ids map to codes through LocaleId with the same US
 * default, but without a warning. The current code is only a stored string, and GetCurrentLocale
 * and GetCurrentAddressLabels resolve it through that fallback on every call.
 */
using System.Collections.Generic;

namespace EvsaLio.Datatier
{
    public static class Locales
    {
        // country ids, -> local codes
        public static Dictionary<string, string> LocaleId = new Dictionary<string, string> {
            { "4b96c4e1-fc88-444c-afe7-ad3b629bb842", LocaleCode.Ca }, // Canada
            { "b4147d3d-43aa-4f72-8241-3a79cd9951e4", LocaleCode.Gb }, // England
            { "f3854c2e-610d-4f74-8fd6-c17f31d40d35", LocaleCode.Us }  // USA
        };

        /// <summary>
        /// Can hold a code that is not in _locales, because SetCurrentLocaleCode stores whatever it
        /// is given. GetCurrentLocaleCode returns that code unchanged, while the locale getters
        /// fall back to US.
        /// </summary>
        static string _currentLocaleCode;

        static readonly Dictionary<string, Locale> _locales = new Dictionary<string, Locale>();

        /// <summary>
        /// The three locales are added before SetCurrentLocaleCode runs at the end, so its key
        /// check finds US and logs nothing. Address labels differ per locale, and the same
        /// FieldName can carry a different label; for example, adminLevel1 is Province for CA,
        /// Country for GB and State for US.
        /// </summary>
        static Locales()
        {
            _locales[LocaleCode.Ca] = new Locale(LocaleCode.Ca)
            {
                AcceptedDateFormats = new List<string> { "m/d", "m/d/y", "m/d/yyyy", "yyyy/m/d" },
                CurrencySymbol = "$",
                CurrencyAbbreviation = "CAD",
                DecimalSeparator = ".",
                LongDateFormat = "MMMM d, yyyy",
                ShortDateFormat = "yyyy/M/d",
                ThousandsSeparator = ",",
                WeightLongDescription = "Kilogram",
                WeightShortDescription = "kg",
                WeightModifier = 2.20462,
                VolumeLongDescription = "Liter",
                VolumeShortDescription = "l",
                VolumeModifier = .264172,
                DistanceLongDescription = "Kilometer",
                DistanceShortDescription = "km",
                DistanceModifier = .621371,
                PhoneCountryPrefix = "1",
                AddressLabels = new List<AddressLabel>{
                    new AddressLabel("streetNumber", "Number"),
                    new AddressLabel("route", "Street"),
                    new AddressLabel("adminLevel2", "City"),
                    new AddressLabel("adminLevel1", "Province"),
                    new AddressLabel("postalCode", "Postal Code")
                }

            };

            _locales[LocaleCode.Gb] = new Locale(LocaleCode.Gb)
            {
                AcceptedDateFormats = new List<string> { "yyyy/m/d", "d/m/yyyy", "d/m" },
                CurrencySymbol = "£",
                CurrencyAbbreviation = "GBP",
                DecimalSeparator = ".",
                LongDateFormat = "MMMM d, yyyy",
                ShortDateFormat = "yyyy/M/d",
                ThousandsSeparator = ",",
                WeightLongDescription = "Kilogram",
                WeightShortDescription = "kg",
                WeightModifier = 2.20462,
                VolumeLongDescription = "Liter",
                VolumeShortDescription = "l",
                VolumeModifier = .264172,
                DistanceLongDescription = "Kilometer",
                DistanceShortDescription = "km",
                DistanceModifier = .621371,
                PhoneCountryPrefix = "44",
                AddressLabels = new List<AddressLabel>
                {
                    new AddressLabel("streetNumber", "Number"),
                    new AddressLabel("route", "Street"),
                    new AddressLabel("locality", "Locality"),
                    new AddressLabel("postalTown", "Town"),
                    new AddressLabel("adminLevel2", "County"),
                    new AddressLabel("postalCode", "Postal Code"),
                    new AddressLabel("adminLevel1", "Country")
                }
            };

            _locales[LocaleCode.Us] = new Locale(LocaleCode.Us)
            {
                AcceptedDateFormats = new List<string> { "m/d", "m/d/y", "m/d/yyyy", "yyyy/m/d" },
                CurrencySymbol = "$",
                CurrencyAbbreviation = "USD",
                DecimalSeparator = ".",
                LongDateFormat = "MMMM d, yyyy",
                ShortDateFormat = "M/d/yyyy",
                ThousandsSeparator = ",",
                WeightLongDescription = "Pound",
                WeightShortDescription = "lb",
                WeightModifier = 1,
                VolumeLongDescription = "Gallon",
                VolumeShortDescription = "gal",
                VolumeModifier = 1,
                DistanceLongDescription = "Mile",
                DistanceShortDescription = "mi",
                DistanceModifier = 1,
                PhoneCountryPrefix = "1",
                AddressLabels = new List<AddressLabel>
                {
                    new AddressLabel("streetNumber", "Number"),
                    new AddressLabel("route", "Street"),
                    new AddressLabel("locality", "City"),
                    new AddressLabel("adminLevel2", "County"),
                    new AddressLabel("adminLevel1", "State"),
                    new AddressLabel("postalCode", "ZIP Code")
                }
            };

            SetCurrentLocaleCode(LocaleCode.Us);
        }

        /// <summary>
        /// Lists start empty and strings start empty, so a Locale built with only a code has no
        /// null members.
        /// </summary>
        public class Locale
        {
            public string Code;

            /// <summary>
            /// The US locale sets all three modifiers to 1. The metric locales hold the size of
            /// their unit in US units: 1 kilogram is 2.20462 pounds, 1 liter is .264172 gallons and
            /// 1 kilometer is .621371 miles. A Locale built without setting them has 0.
            /// </summary>
            public double WeightModifier;
            public double VolumeModifier;
            public double DistanceModifier;

            public List<string> AcceptedDateFormats = new List<string>();
            public List<AddressLabel> AddressLabels = new List<AddressLabel>();

            public string CurrencySymbol = "";
            public string CurrencyAbbreviation = "";
            public string DecimalSeparator = "";
            public string LongDateFormat = "";
            public string ShortDateFormat = "";
            public string ThousandsSeparator = "";
            public string WeightLongDescription = "";
            public string WeightShortDescription = "";
            public string PhoneCountryPrefix = "";
            public string VolumeLongDescription = "";
            public string VolumeShortDescription = "";
            public string DistanceLongDescription = "";
            public string DistanceShortDescription = "";

            public Locale(string code)
            {
                Code = code;
            }
        }

        /// <summary>
        /// Pairs an address field key with the text shown for that field in one locale.
        /// </summary>
        public class AddressLabel
        {
            public string FieldName = "";
            public string Label = "";

            public AddressLabel(string fieldName, string label)
            {
                FieldName = fieldName;
                Label = label;
            }
        }

        /// <summary>
        /// Returns the list object the locale holds, not a copy, so changes a caller makes to it
        /// are seen by every later call for that locale.
        /// </summary>
        public static List<AddressLabel> GetAddressLabels(string localeCode)
        {
            if (localeCode != null && _locales.ContainsKey(localeCode))
            {
                return _locales[localeCode].AddressLabels;
            }

            Utils.Log(Utils.LogLevel.Warning, "Invalid locale passed to locales.getAddressLabels, returning US addressLabels");
            return _locales[LocaleCode.Us].AddressLabels;
        }

        public static List<AddressLabel> GetCurrentAddressLabels()
        {
            return GetAddressLabels(_currentLocaleCode);
        }

        public static Locale GetCurrentLocale()
        {
            return GetLocale(_currentLocaleCode);
        }

        public static string GetCurrentLocaleCode()
        {
            return _currentLocaleCode;
        }

        public static Locale GetLocale(string localeCode)
        {
            if (localeCode != null && _locales.ContainsKey(localeCode))
            {
                return _locales[localeCode];
            }

            Utils.Log(Utils.LogLevel.Warning, "Invalid locale passed to Locales.GetLocale, returning US locale");
            return _locales[LocaleCode.Us];
        }

        /// <summary>
        /// Hands out the internal dictionary itself, so adding or replacing entries through it
        /// changes what every lookup in this class finds.
        /// </summary>
        public static Dictionary<string, Locale> GetLocales()
        {
            return _locales;
        }

        public static string GetLocaleCodeFromCountryId(string countryId)
        {
            return countryId != null && LocaleId.ContainsKey(countryId) ? LocaleId[countryId] : LocaleCode.Us;
        }

        /// <summary>
        /// A null or unknown code is logged but still stored, so it is never rejected; see
        /// _currentLocaleCode for how the getters behave afterwards.
        /// </summary>
        public static void SetCurrentLocaleCode(string localeCode)
        {
            if (localeCode == null || !_locales.ContainsKey(localeCode))
            {
                Utils.Log(Utils.LogLevel.Warning, "Invalid locale passed to Locales.SetCurrentLocaleCode");
            }
            _currentLocaleCode = localeCode;
        }

        /// <summary>
        /// These values are the keys of _locales and the values of LocaleId.
        /// </summary>
        public static class LocaleCode
        {
            public const string Ca = "CA";
            public const string Gb = "GB";
            public const string Us = "US";
        }

    }
}
