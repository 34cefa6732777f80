/*
 * Action bar with two sections: a wide text label and an info icon. The icon appears only while
 * InfoText is non-empty, and tapping it shows that text in an alert. Tapping the label raises
 * Tapped when someone has subscribed, and otherwise falls back to the same alert. The background
 * is kept as a ColorProvider so RefreshStyles can reapply it after the base class restyles.
 */
using System;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class LabelAndInfoActionBar : ActionBar
    {
        private readonly Label _label;
        private readonly IconButton _iconButton;
        
        private Styles.ColorProvider _backgroundColor;
        private string _text;

        public EventHandler Tapped;

        private string _infoText;

        /// <summary>
        /// Hides the base property so the provider itself is remembered and can be reapplied in
        /// RefreshStyles.
        /// </summary>
        public new Styles.ColorProvider BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                _backgroundColor = value; 
                base.BackgroundColor = value;
            }
        }

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                _label.Text = value;
            }
        }

        public string InfoText
        {
            get => _infoText;
            set
            {
                _infoText = value;
                // Uses opacity rather than IsVisible, so the icon keeps its space in the Auto
                // column and the label's width does not shift. Taps on the invisible icon still
                // reach ShowInfo, which then does nothing.
                _iconButton.Opacity = string.IsNullOrEmpty(InfoText) ? 0 : 1;
            }
        }
        
        public LabelAndInfoActionBar()
        {
            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Star,
                View = new ContentView
                {
                    Content = _label = new Label
                    {
                        Margin = new Thickness(10, 0, 0, 0),
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                    }
                },
                Tapped = HandleActionLabelTapped,
            });
            
            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Auto,
                View = _iconButton = new IconButton
                {
                    Opacity = 0,
                    Label = { FontSize = 20, Text = "\uf059", TextColor = Color.White },
                },
                Tapped = (sender, args) => ShowInfo(),
            });
            
            Styles.RegisterStylable(this);
        }

        private void HandleActionLabelTapped(object sender, EventArgs eventArgs)
        {
            // Subscribers to Tapped replace the default alert entirely; the label triggers
            // ShowInfo only when Tapped is null.
            if (Tapped == null) ShowInfo();
            else Tapped(this, new EventArgs());
        }

        public override void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);
            
            // The stored provider is reassigned after base.RefreshStyles, so the base styling
            // cannot leave its own background in place.
            BackgroundColor = _backgroundColor;

            _label.TextColor = Color.White;
            _label.FontSize = Styles.ContentFontSize(typeof(Label));
            
            _iconButton.BackgroundColor = Color.Transparent;
        }

        public async void ShowInfo()
        {
            // Empty or null text shows no alert. The method is async void, so callers do not wait
            // for the dialog to close.
            if (string.IsNullOrEmpty(InfoText)) return;
            await App.DisplayAlert("Explanation", InfoText, "OK");
        }
    }
}
