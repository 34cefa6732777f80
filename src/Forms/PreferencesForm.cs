/*
 * Builds a form of four labelled check boxes above a Close bar. Show loads the current values into
 * the boxes while a loading flag blocks their change handlers. After that, each user toggle either
 * switches the theme or writes the box's state to secure storage under a fixed key. Tapping Close
 * raises Close with this form as sender. The form registers with Styles so its labels are
 * recoloured when the theme changes.
 */
using System;
using System.Collections.Generic;
using EvsaLio.Components;
using EvsaLio.Interfaces;
using Xamarin.Forms;
using CheckBox = EvsaLio.Components.CheckBox;

namespace EvsaLio.Forms
{
    /// <summary>
    /// One check box per preference the app reads; each change is stored at once.
    /// </summary>
    public sealed class PreferencesForm : Form, IStyleable
    {
        private readonly CheckBox _darkThemeCheckBox;
        private readonly CheckBox _disconnectScannerAfterDepartCheckBox;
        private readonly CheckBox _autoFocusRouteFilterCheckBox;
        private readonly CheckBox _developerModeCheckBox;
        private readonly List<Label> _labels = new List<Label>();
        private readonly Label _closeLabel;
        /// <summary>
        /// True only while Show assigns the boxes, so those programmatic changes neither write
        /// storage nor toggle the theme.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Raised with this form as sender when the Close section is tapped; the form does not hide
        /// itself.
        /// </summary>
        public EventHandler Close;

        public PreferencesForm()
        {
            var rows = new StackLayout { Spacing = 10, Padding = 10, VerticalOptions = LayoutOptions.FillAndExpand };

            // The dark theme is not stored under a key here; its handler goes through
            // App.ToggleTheme instead.
            _darkThemeCheckBox = AddRow(rows, "Dark Theme", HandleDarkThemeToggled);
            _disconnectScannerAfterDepartCheckBox = AddRow(rows, "Disconnect Scanner After Depart", (sender, e) => Store("Preferences.DisconnectScannerAfterDepart", sender));
            _autoFocusRouteFilterCheckBox = AddRow(rows, "Auto Focus Route Filter", (sender, e) => Store("Preferences.AutoFocusRouteFilter", sender));
            _developerModeCheckBox = AddRow(rows, "Developer Mode", (sender, e) => Store("Preferences.IsDeveloperMode", sender));

            var bottomActionBar = new ActionBar
            {
                Sections =
                {
                    new FormHeaderSection
                    {
                        GridLength = GridLength.Star,
                        View = new ContentView
                        {
                            Padding = 10,
                            Content = _closeLabel = new Label
                            {
                                Text = "Close",
                                HorizontalTextAlignment = TextAlignment.Center,
                                FontAttributes = FontAttributes.Bold
                            },
                        },
                        Tapped = (sender, e) => Close?.Invoke(this, new EventArgs())
                    },
                }
            };

            Content = new StackLayout
            {
                Spacing = 0,
                Children = { rows, bottomActionBar }
            };

            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Appends a horizontal row of check box and label to rows and returns the box. The handler
        /// runs only for changes of IsToggled outside Show, and it always receives the check box
        /// itself as sender. The label is kept in _labels so RefreshStyles can style it.
        /// </summary>
        private CheckBox AddRow(StackLayout rows, string text, EventHandler toggled)
        {
            var label = new Label { Text = text, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.FillAndExpand };
            var checkBox = new CheckBox();
            checkBox.AddToggler(label);
            checkBox.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == CheckBox.IsToggledProperty.PropertyName && !_isLoading)
                    toggled(checkBox, e);
            };
            _labels.Add(label);
            rows.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, Children = { checkBox, label } });
            return checkBox;
        }

        public override async System.Threading.Tasks.Task Show(object data = null)
        {
            _isLoading = true;
            // The dark box mirrors the active theme name rather than a stored value.
            _darkThemeCheckBox.IsToggled = Styles.CurrentThemeName == "Dark";
            _disconnectScannerAfterDepartCheckBox.IsToggled = await App.CrossStorage.Secure.GetObject("Preferences.DisconnectScannerAfterDepart", () => false);
            _autoFocusRouteFilterCheckBox.IsToggled = await App.CrossStorage.Secure.GetObject("Preferences.AutoFocusRouteFilter", () => false);
            // Read through App.IsDeveloperMode, while toggling writes the key
            // "Preferences.IsDeveloperMode".
            _developerModeCheckBox.IsToggled = await App.IsDeveloperMode();
            _isLoading = false;
        }

        private async void HandleDarkThemeToggled(object sender, EventArgs e)
        {
            // Toggles only when the box and the active theme disagree. For example, if the theme
            // is already "Dark" and the box becomes true, nothing is called.
            if (_darkThemeCheckBox.IsToggled != (Styles.CurrentThemeName == "Dark"))
                await App.ToggleTheme();
        }

        /// <summary>
        /// The cast holds because AddRow passes the check box as sender. Callers do not wait for
        /// the write, since the method is async void.
        /// </summary>
        private async void Store(string key, object checkBox)
        {
            await App.CrossStorage.Secure.InsertObject(key, ((CheckBox)checkBox).IsToggled);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            foreach (var label in _labels)
            {
                label.TextColor = theme.TextColor;
                label.FontSize = Styles.ContentFontSize(typeof(Label));
            }
            // The Close label stays white in every theme because it sits on the action bar.
            _closeLabel.TextColor = Color.White;
            _closeLabel.FontSize = Styles.ContentFontSize(typeof(Label));
        }
    }
}
