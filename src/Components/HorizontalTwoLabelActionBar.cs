/*
 * Shows two tappable text labels side by side in equal-width sections, and a tap raises LeftTapped
 * or RightTapped with the bar as sender. UpdateLabels sets the texts, hides any side whose text is
 * blank and centres the remaining label, while Clear only empties the texts.
 */
using System;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class HorizontalTwoLabelActionBar : ActionBar, IStyleable
    {
        public readonly Label LeftActionLabel;
        public readonly Label RightActionLabel;
        private readonly StackLayout _stackLayout;

        /// <summary>
        /// Hides the base property, so only assignments through this type also set the inherited
        /// _grid's height.
        /// </summary>
        public new double HeightRequest
        {
            get => base.HeightRequest;
            set
            {
                base.HeightRequest = value;
                _grid.HeightRequest = value;
            }
        }
        
        public EventHandler LeftTapped;
        public EventHandler RightTapped;

        public HorizontalTwoLabelActionBar()
        {
            LeftActionLabel = new Label() {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = 10,
            };

            RightActionLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = 10,
            };

            Sections.Add(new FormHeaderSection() {
                GridLength = GridLength.Star,
                View = LeftActionLabel,
                Tapped = HandleActionLeftLabelTapped,
            });
            
            Sections.Add(new FormHeaderSection() {
                GridLength = GridLength.Star,
                View = RightActionLabel,
                Tapped = HandleActionRightLabelTapped,
            });
            
            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Leaves visibility and alignment as the last UpdateLabels call set them.
        /// </summary>
        public void Clear()
        {
            LeftActionLabel.Text = "";
            RightActionLabel.Text = "";
        }

        private void HandleActionLeftLabelTapped(object sender, EventArgs eventArgs)
        {
            LeftTapped?.Invoke(this, new EventArgs());
        }

        private void HandleActionRightLabelTapped(object sender, EventArgs eventArgs)
        {
            RightTapped?.Invoke(this, new EventArgs());
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);
            
            // Set after base.RefreshStyles, so this colour is the one that remains if the base
            // also assigns a background.
            BackgroundColor = theme.SecondaryColor;
            LeftActionLabel.TextColor = theme.TextColor;
            RightActionLabel.TextColor = theme.TextColor;

            LeftActionLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            RightActionLabel.FontSize = Styles.ContentFontSize(typeof(Label));
        }
        
        public void UpdateLabels(string leftText, string rightText)
        {
            LeftActionLabel.Text = leftText;
            RightActionLabel.Text = rightText;
            // Visibility is set before the alignments below, because they read it. For example,
            // UpdateLabels("Back", " ") hides the right label and centres the left one within its
            // section, while two non-blank texts keep start and end alignment.
            LeftActionLabel.IsVisible = !string.IsNullOrWhiteSpace(leftText);
            RightActionLabel.IsVisible = !string.IsNullOrWhiteSpace(rightText);
            
            LeftActionLabel.HorizontalOptions = RightActionLabel.IsVisible ? LayoutOptions.StartAndExpand : LayoutOptions.CenterAndExpand;
            RightActionLabel.HorizontalOptions = LeftActionLabel.IsVisible ? LayoutOptions.EndAndExpand : LayoutOptions.CenterAndExpand;
        }
    }
}
