/*
 * A header bar with the route label filling the width and a padded "Refresh" label at its right.
 * Tapping the refresh section raises RefreshLabelTapped with the bar as sender. Registering with
 * Styles lets theme changes recolor and resize both labels.
 */
using System;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class DriverFormActionBar : ActionBar
    {
        public readonly Label RouteLabel;
        readonly Label _refreshLabel;

        /// <summary>
        /// A plain delegate field, so assigning it replaces any earlier handler; while it is null,
        /// taps do nothing.
        /// </summary>
        public EventHandler RefreshLabelTapped;

        public DriverFormActionBar()
        {
            RouteLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(10, 10, 0, 10),
            };
            _refreshLabel = new Label
            {
                Text = "Refresh",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Star,
                View = RouteLabel,
            });

            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Auto,
                View = new ContentView
                {
                    Padding = new Thickness(10, 0, 10, 0),
                    Content = _refreshLabel,
                },
                Tapped = (o, e) => RefreshLabelTapped?.Invoke(this, new EventArgs()),
            });

            Styles.RegisterStylable(this);
        }

        public void Clear()
        {
            // Empties only the route text; handlers and styles stay as they are.
            RouteLabel.Text = "";
        }

        public override void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);

            BackgroundColor = theme.SecondaryColor;
            RouteLabel.TextColor = theme.TextColor;
            _refreshLabel.TextColor = theme.TextColor;

            RouteLabel.FontSize = Styles.HeaderFontSize(typeof(Label));
            _refreshLabel.FontSize = Styles.ContentFontSize(typeof(Label));
        }
    }
}
