/*
 * Shows the login screen with username, password and remember-me fields, a version message label,
 * a Login button and a retry-or-store button. Show fills the fields from values kept in secure
 * storage. Login raises the Login event with whatever the fields hold and does not save them.
 * UpdateVersionUI decides which controls are active. Only UpdateToDate enables the fields and the
 * Login button. Any other state shows the message and the second button, whose action depends on
 * the state saved in _versionCheckState.
 */
using System;
using EvsaLio.Components;
using EvsaLio.Interfaces;
using CheckBox = EvsaLio.Components.CheckBox;
using Xamarin.Forms;
using static EvsaLio.ViewUtils;
using System.Threading.Tasks;

namespace EvsaLio.Forms
{
    public sealed class LoginForm : Form, IStyleable
    {
        /// <summary>
        /// Only UpdateToDate enables login. None, FailedToCheck and NeedsUpdate all block it once
        /// passed to UpdateVersionUI.
        /// </summary>
        public enum VersionCheckState
        {
            None,
            FailedToCheck,
            NeedsUpdate,
            UpdateToDate,
        }
        
        public class LoginEventArgs : EventArgs
        {
            public string Identifier;
            public string Password;
            public bool RememberMe;
        }

        /// <summary>
        /// Defaults to None until UpdateVersionUI runs. Read by the second button to choose between
        /// retrying the check and opening the store.
        /// </summary>
        private VersionCheckState       _versionCheckState;
        private readonly Field<ExtendedEntry>  _identifierField;
        private readonly Field<ExtendedEntry>  _passwordField;
        private readonly Field<CheckBox>       _rememberMeField;
        private readonly Label                 _updateVersionUILabel;
        private readonly PaddingButton         _signInButton;
        private readonly PaddingButton         _updateVersionUIButton;
        
        public EventHandler<LoginEventArgs> Login;

        public LoginForm()
        {
            // Width is a fraction of the shortest side: 0.4 on large devices over 750, 0.6 on
            // other large devices and 0.8 otherwise. For example, 800 gives 320 and a small 400
            // also gives 320.
            var screenWidth                 = Utils.ShortestDeviceLength();
            // Bottom spacing under each header and input is 15 on iOS and 5 on other platforms.
            var inputPadding                = Device.RuntimePlatform == Device.iOS ? 15 : 5;
            var inputPaddingThickness       = new Thickness(0, 0, 0, inputPadding);
            
            
            // Create a vertical stacklayout containing the login fields, the version label and the buttons.
            var verticalStackLayout = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.CenterAndExpand, 
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = screenWidth * (Utils.IsLargeDevice() ? screenWidth > 750 ? 0.4f : 0.6f : 0.8f),
            };

            _identifierField = new Field<ExtendedEntry>(verticalStackLayout.Children, " Username", null, new ExtendedEntry{ Keyboard = Keyboard.Email, HorizontalOptions = LayoutOptions.FillAndExpand, Margin = inputPaddingThickness})
            {
                HeaderComponent =
                {
                    Margin = inputPaddingThickness,
                }
            };

            _passwordField = new Field<ExtendedEntry>(verticalStackLayout.Children, " Password", null, new ExtendedEntry{ IsPassword = true, HorizontalOptions = LayoutOptions.FillAndExpand, Margin = inputPaddingThickness})
            {
                HeaderComponent =
                {
                    Margin = inputPaddingThickness,
                },
            };

            // Android gets a top margin of 4 on the checkbox. All platforms share the same bottom
            // padding as the text inputs.
            _rememberMeField = new Field<CheckBox>(verticalStackLayout.Children, " Remember Me", null, new CheckBox { HorizontalOptions = LayoutOptions.Start, Margin = new Thickness(4, Device.RuntimePlatform == Device.Android ? 4 : 0, 0, inputPadding)})
            {
                HeaderComponent =
                {
                    Margin = inputPaddingThickness,
                }
            };

            _updateVersionUILabel = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20),
            };
            verticalStackLayout.Children.Add(_updateVersionUILabel);

            _signInButton = StandardButton("Login");
            _signInButton.Clicked               += HandleSignInButtonClicked;
            verticalStackLayout.Children.Add(_signInButton);

            _updateVersionUIButton = StandardButton("Try Again");
            _updateVersionUIButton.HorizontalOptions = LayoutOptions.Center;
            // Hidden until UpdateVersionUI is called with a state other than UpdateToDate.
            _updateVersionUIButton.IsVisible = false;
            _updateVersionUIButton.Clicked      += HandleUpdateVersionUIButtonClicked;
            verticalStackLayout.Children.Add(_updateVersionUIButton);

            // put the vertical stack in a scrollview
            Content = ViewUtils.FillAndExpand(new ScrollView{ Content = verticalStackLayout, Padding = StandardFormPadding()});

            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Clears only the password. The username and remember-me choice stay for the next attempt.
        /// </summary>
        public void ClearFields()
        {
            _passwordField.UpdateEditable("");
        }

        private void HandleSignInButtonClicked(object sender, EventArgs e)
        {
            // Raw field values are passed as they are, possibly null or empty. Checking and
            // storing them is left to the handler.
            Login?.Invoke(this, new LoginEventArgs
            {
                Identifier = _identifierField.EditableComponent.Text,
                Password = _passwordField.EditableComponent.Text,
                RememberMe = _rememberMeField.EditableComponent.IsToggled
            });
        }

        /// <summary>
        /// FailedToCheck reruns the app version check and returns. Every other state, including
        /// None, opens the platform's store page. Platforms other than Android and iOS do nothing.
        /// Any exception from opening the link shows a platform-specific alert.
        /// </summary>
        private async void HandleUpdateVersionUIButtonClicked(object sender, EventArgs e)
        {
            if (_versionCheckState == VersionCheckState.FailedToCheck)
            {
                await App.CheckAppVersion();
                return;
            }
            
            try
            {
                switch (Device.RuntimePlatform)
                {
                    case Device.Android:
                        Device.OpenUri(new Uri("https://play.google.com/store/apps/details?id=YOUR_ANDROID_PACKAGE_ID"));
                        break;
                    case Device.iOS:
                        Device.OpenUri(new Uri("itms-apps://itunes.apple.com/app/idYOUR_APP_STORE_ID"));
                        break;
                }
            }
            catch
            {
                var errorMessage = Device.RuntimePlatform == Device.Android
                    ? "Failed To Open Play Store"
                    : "Failed To Open App Store";
                await App.DisplayAlert("Error", errorMessage, "OK");
            }
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            _updateVersionUILabel.FontSize = Styles.HeaderFontSize(typeof(Label));
            _updateVersionUILabel.TextColor = theme.TextColor;
        }

        /// <summary>
        /// Saves the state for the button handler, then toggles the UI. When up to date, the fields
        /// and Login button are enabled and the message and button are hidden. In any other state
        /// this is reversed, and the button reads "Open" plus the store name only for NeedsUpdate
        /// and "Try Again" otherwise.
        /// </summary>
        public void UpdateVersionUI(VersionCheckState state, string message = "")
        {
            _versionCheckState = state;

            var isUpdated = state == VersionCheckState.UpdateToDate;

            _identifierField.SetMode(false, isUpdated);
            _passwordField.SetMode(false, isUpdated);
            _rememberMeField.SetMode(false, isUpdated);

            _signInButton.IsVisible = isUpdated;

            var linkName = Device.RuntimePlatform == Device.Android ? "Play Store" : "App Store";

            _updateVersionUILabel.IsVisible = !isUpdated;
            _updateVersionUILabel.Text = message;
            
            _updateVersionUIButton.IsVisible = !isUpdated;
            _updateVersionUIButton.Label.Text = state == VersionCheckState.NeedsUpdate ? $"Open {linkName}" : "Try Again";
        }

        public override async Task Show(Object data = null)
        {
            // Each stored value has a fallback, so a first launch shows an empty username and
            // password and remember-me off. The version UI is not touched here.
            var identifier              = await App.CrossStorage.Secure.GetObject<string>("LoginForm.Identifier", () => "");
            var password                = await App.CrossStorage.Secure.GetObject<string>("LoginForm.Password", () => "");
            var rememberMe              = await App.CrossStorage.Secure.GetObject<bool>("LoginForm.RememberMe", () => false);

            _identifierField.EditableComponent.Text          = identifier;
            _passwordField.EditableComponent.Text            = password;
            _rememberMeField.EditableComponent.IsToggled     = rememberMe;
        }
    }
}
