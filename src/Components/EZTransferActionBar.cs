/*
 * A single star-sized section holds a bold centered label; a tap anywhere on that section raises
 * Tapped with the bar as sender, and theme changes restyle the label.
 */
using System;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    /// <summary>
    /// One tappable label; the EZ action bars differ only in their name.
    /// </summary>
    public class EZTransferActionBar : ActionBar
    {
        public readonly Label Label;

        /// <summary>
        /// Assigned rather than subscribed: a new handler replaces the old one.
        /// </summary>
        public EventHandler Tapped;

        public EZTransferActionBar()
        {
            Label = new Label
            {
                Margin = 10,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontAttributes = FontAttributes.Bold,
            };

            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Star,
                View = Label,
                Tapped = (o, e) => Tapped?.Invoke(this, new EventArgs()),
            });

            Styles.RegisterStylable(this);
        }

        public override void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);

            // The text is white whatever the theme; only the font size follows Styles.
            Label.TextColor = Color.White;
            Label.FontSize = Styles.ContentFontSize(typeof(Label));
        }
    }

    public class EZUnloadActionBar : EZTransferActionBar
    {
    }
}
