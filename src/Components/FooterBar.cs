/*
 * Builds a three-part footer: a connection badge and a scan button on the left, a version label in
 * the middle and a request queue badge on the right. Taps on the two badges are passed on to the
 * public ConnectionBadgeTapped and RequestQueueBadgeTapped handlers, and the scan button calls
 * App.SimulateScan. Repeated taps on the version label open a hidden flow that turns on developer
 * mode and changes the API server address. UpdateVersionLabelText builds the version label text
 * from App.Version and Api state; both the constructor and the server change call it.
 */
using System;
using EvsaLio.Forms;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class FooterBar : ActionBar, IStyleable
    {
        /// <summary>
        /// Counts taps on the version section for the life of this footer and is never reset, so
        /// once it reaches 8 every further tap enters the server change flow.
        /// </summary>
        private uint _labelTaps = 0;
        
        private readonly Label _label;
        public readonly ConnectionBadge ConnectionBadge;
        public readonly RequestQueueBadge RequestQueueBadge;
        public readonly IconButton SimulateScanIconButton;
        
        /// <summary>
        /// Public delegate fields rather than events, so callers may assign or replace handlers
        /// directly; each is null-checked when raised.
        /// </summary>
        public EventHandler ConnectionBadgeTapped;
        public EventHandler RequestQueueBadgeTapped;

        public FooterBar()
        {
            Sections.Add(new FormHeaderSection() { 
                GridLength = GridLength.Star,
                View = new StackLayout() {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        (ConnectionBadge = new ConnectionBadge() {
                            FontSize = 20,
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Padding = new Thickness(5, 5, 5, 5),
                        }),
                        (SimulateScanIconButton = new IconButton() {
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Padding = new Thickness(0, 5, 5, 5),
                            Label = { FontSize = 20, Text = "\uF02A" }
                        }),
                    }
                },
            });

            // Passes the badge's own sender and event args unchanged to whatever handler
            // ConnectionBadgeTapped holds.
            ViewUtils.Tapped(ConnectionBadge, (sender, e) => { ConnectionBadgeTapped?.Invoke(sender, e); });
            
            ViewUtils.Tapped(SimulateScanIconButton, async (sender, e) =>
            {
                await App.SimulateScan();
            });

            // Auto width gives the version label its natural size, and the two Star sections share
            // the remaining width.
            Sections.Add(new FormHeaderSection() {
                GridLength = GridLength.Auto,
                View = (_label = new Label() {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Text = $"Version 1 - http://app.example",
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                }),
                Tapped = HandleVersionSectionTapped,
            });

            Sections.Add(new FormHeaderSection() {
                GridLength = GridLength.Star,
                View = (RequestQueueBadge = new RequestQueueBadge() {
                    FontSize = 22,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Padding = new Thickness(15, 5, 5, 5),
                }),
                Tapped = (o, e) => { RequestQueueBadgeTapped?.Invoke(o, e); }
            });
            
            // Replaces the label text set above with the current version and, off production, the
            // server address.
            UpdateVersionLabelText();
            
            
            Styles.RegisterStylable(this);
        }
        

        /// <summary>
        /// Taps 1 to 7 only count; the 8th and each later tap continue. Outside the login form the
        /// flow stops at an error alert.
        /// </summary>
        private async void HandleVersionSectionTapped(object sender, EventArgs e)
        {
            _labelTaps++;
            if (_labelTaps < 8) return;
            
            if (!(App.CurrentForm is LoginForm))
            {
                await App.DisplayAlert("Error", "You can only change the server from the login screen.", "OK");
                return;
            }
            
            // Developer mode is stored and the scan button shown before the address prompt, so
            // both stay on even if the dialog is cancelled or the address is rejected.
            await App.CrossStorage.Secure.InsertObject("Preferences.IsDeveloperMode", true);
            SimulateScanIconButton.IsVisible = true;

            var serverAddress = await App.DisplayEntryDialog("Enter Server Address", "ACCEPT", "CANCEL", Api.ServerAddress, Keyboard.Url);
            if (serverAddress == null) return; // cancelled
            
            // Only absolute, well-formed URIs pass; a relative path or a host name without a
            // scheme is rejected and the current address is kept.
            if (!Uri.IsWellFormedUriString(serverAddress, UriKind.Absolute))
            {
                await App.DisplayAlert("Invalid Server Address", "Please enter a valid server address.", "OK");
                return;
            }
            
            // The address is set in memory, then persisted, then shown in the label;
            // CheckAppVersion runs last, once the new address is in place.
            Api.ServerAddress = serverAddress;
            await App.CrossStorage.Secure.InsertObject("Api.ServerAddress", Api.ServerAddress);
            UpdateVersionLabelText();
            
            await App.CheckAppVersion();
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);
            
            SimulateScanIconButton.Label.TextColor = theme.TextColor;
            
            _label.TextColor = theme.TextColor;
            // Uses the platform's Small named size rather than the Styles content sizes used by
            // the other bars.
            _label.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        }

        private void UpdateVersionLabelText()
        {
            _label.Text = $"Version {App.Version}";
            // Production shows only the version; any other server appends its address, so a
            // changed server stays visible in the footer.
            if (!Api.IsPointedAtProduction) _label.Text += " - " + Api.ServerAddress;
        }
    }
}
