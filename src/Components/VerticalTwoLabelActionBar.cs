/*
 * Action bar whose single full-width section stacks a bold primary label over a secondary one and
 * forwards any tap on it as Tapped. UpdateLabels sets both texts, hides a label whose text is
 * blank and centres the other label when it is alone. HeightRequest is redeclared so that a height
 * set through this type also reaches the inner stack.
 */
using System;
using EvsaLio.Datatier;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class VerticalTwoLabelActionBar : ActionBar, Interfaces.IStyleable
    {
        public readonly Label PrimaryActionLabel;
        public readonly Label SecondaryActionLabel;
        readonly StackLayout _stackLayout;

        public EventHandler Tapped;

        /// <summary>
        /// This hides the base member rather than overriding it, so a set through a base-typed
        /// reference changes only the bar and not the stack.
        /// </summary>
        public new double HeightRequest
        {
            get { return base.HeightRequest; }
            set { base.HeightRequest = value; _stackLayout.HeightRequest = value; }
        }

        public VerticalTwoLabelActionBar()
        {
            PrimaryActionLabel = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                FontAttributes = FontAttributes.Bold,
            };
            SecondaryActionLabel = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
            };

            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Star,
                View = _stackLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Spacing = 3,
                    Children = { PrimaryActionLabel, SecondaryActionLabel }
                },
                Tapped = HandleActionLabelTapped
            });

            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Only blanks the texts; visibility and vertical options from the last UpdateLabels call
        /// stay as they were.
        /// </summary>
        public void Clear()
        {
            PrimaryActionLabel.Text = "";
            SecondaryActionLabel.Text = "";
        }
        
        void HandleActionLabelTapped(object sender, EventArgs eventArgs)
        {
            Tapped?.Invoke(this, new EventArgs());
        }

        public override void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);

            BackgroundColor = theme.SecondaryColor;
            PrimaryActionLabel.TextColor = theme.TextColor;
            SecondaryActionLabel.TextColor = theme.TextColor;

            PrimaryActionLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            SecondaryActionLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
        }

        public void UpdateLabels(string primaryText, string secondaryText)
        {
            this.PrimaryActionLabel.Text = primaryText;
            this.SecondaryActionLabel.Text = secondaryText;

            // Whitespace counts as blank: "  " hides a label just as null or "" does.
            this.PrimaryActionLabel.IsVisible = !string.IsNullOrWhiteSpace(primaryText);
            this.SecondaryActionLabel.IsVisible = !string.IsNullOrWhiteSpace(secondaryText);

            // These lines read the visibility set just above, so they must come after it. With
            // primary "Start" and secondary "", the secondary is hidden and the primary is
            // centred. With both filled, the labels are pushed toward each other with 3 points
            // between them.
            this.PrimaryActionLabel.VerticalOptions = this.SecondaryActionLabel.IsVisible ? LayoutOptions.EndAndExpand : LayoutOptions.CenterAndExpand;
            this.SecondaryActionLabel.VerticalOptions = this.PrimaryActionLabel.IsVisible ? LayoutOptions.StartAndExpand : LayoutOptions.CenterAndExpand;
        }
    }
}
