/*
 * Holds two named themes and the views registered for styling. Setting CurrentThemeName switches
 * the theme that CurrentTheme returns, and RefreshStyles pushes it to every registered view. The
 * font size helpers pick a larger named size on large devices.
 */
using System;
using System.Collections.Generic;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio
{
    public static class Styles
    {
        public class Theme
        {
            public Color TextColor;
            public Color PrimaryColor;
            public Color SecondaryColor;
            public Color BackgroundColor;
            public Color CrossBarcodeScannerNotConnected;
            public Color OverloadScanningActionBar;
            public Color PreloadScanningActionBar;
            public Color PreloadedShipmentsActionBar;
            public Color IncidentReportActionBar;
        }

        /// <summary>
        /// Defers the colour choice until conversion, which reads CurrentTheme at that moment. The
        /// same provider therefore gives different colours after a theme switch, and a null
        /// provider converts to Color.Default.
        /// </summary>
        public class ColorProvider
        {
            readonly Func<Theme, Color> _provider;

            public ColorProvider(Func<Theme, Color> provider)
            {
                _provider = provider;
            }

            public static implicit operator Color(ColorProvider colorProvider)
            {
                return colorProvider == null ? Color.Default : colorProvider._provider(CurrentTheme);
            }
        }

        static readonly Dictionary<string, Theme> _themes = new Dictionary<string, Theme>
        {
            ["Light"] = new Theme
            {
                TextColor = Color.Black,
                PrimaryColor = Color.FromHex("2e74a6"),
                SecondaryColor = Color.FromHex("e6e6e6"),
                BackgroundColor = Color.White,
                CrossBarcodeScannerNotConnected = Color.FromHex("d9534f"),
                OverloadScanningActionBar = Color.FromHex("f0ad4e"),
                PreloadScanningActionBar = Color.FromHex("8e44ad"),
                PreloadedShipmentsActionBar = Color.FromHex("4b9e4a"),
                IncidentReportActionBar = Color.FromHex("c0392b"),
            },
            ["Dark"] = new Theme
            {
                TextColor = Color.White,
                PrimaryColor = Color.FromHex("1b4a6b"),
                SecondaryColor = Color.FromHex("333333"),
                BackgroundColor = Color.FromHex("121212"),
                CrossBarcodeScannerNotConnected = Color.FromHex("a94442"),
                OverloadScanningActionBar = Color.FromHex("b9771c"),
                PreloadScanningActionBar = Color.FromHex("6c3483"),
                PreloadedShipmentsActionBar = Color.FromHex("2f6e2e"),
                IncidentReportActionBar = Color.FromHex("922b21"),
            },
        };

        /// <summary>
        /// Registered views stay in this list, and each one is refreshed on every RefreshStyles.
        /// </summary>
        static readonly List<IStyleable> _stylables = new List<IStyleable>();

        static string _currentThemeName = "Light";

        public static string CurrentThemeName
        {
            get => _currentThemeName;
            // Unknown names and null fall back to "Light"; for example, "Blue" selects Light. This
            // keeps the CurrentTheme lookup from missing.
            set => _currentThemeName = _themes.ContainsKey(value ?? "") ? value : "Light";
        }

        public static Theme CurrentTheme => _themes[_currentThemeName];

        /// <summary>
        /// Keeps the stylable; base classes register before their subclass fields exist, so the theme
        /// is applied by RefreshStyles (App.Init) or by the stylable itself, not here.
        /// </summary>
        public static void RegisterStylable(IStyleable stylable)
        {
            // Registering the same view twice keeps one entry.
            if (!_stylables.Contains(stylable))
                _stylables.Add(stylable);
        }

        public static void RefreshStyle(IStyleable stylable)
        {
            stylable.RefreshStyles(CurrentTheme);
        }

        public static void RefreshStyles()
        {
            // Iterates a copy, so a view that registers another stylable during its refresh does
            // not change the list being enumerated.
            foreach (var stylable in _stylables.ToArray())
                stylable.RefreshStyles(CurrentTheme);
        }

        public static double HeaderFontSize(Type type) => FontSize(NamedSize.Large, NamedSize.Title, type);

        public static double ContentFontSize(Type type) => FontSize(NamedSize.Medium, NamedSize.Large, type);

        public static double SmallContentFontSize(Type type) => FontSize(NamedSize.Small, NamedSize.Medium, type);

        public static double ButtonFontSize(Type type) => FontSize(NamedSize.Medium, NamedSize.Large, type);

        /// <summary>
        /// For example, ContentFontSize on a device whose shorter side is 600 or more uses Large
        /// instead of Medium.
        /// </summary>
        static double FontSize(NamedSize size, NamedSize largeDeviceSize, Type type) =>
            Device.GetNamedSize(Utils.IsLargeDevice() ? largeDeviceSize : size, type);
    }
}
