/*
 * A bar with a text entry filling the width and a tappable label to its right. Pressing return in
 * the entry and tapping the label both raise Submitted with the bar as sender, so callers can read
 * Entry.Text in one handler. Registering with Styles lets theme changes restyle it.
 */
using System;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class EntryActionBar : ActionBar
    {
        public readonly Entry Entry;
        public readonly Label Label;

        /// <summary>
        /// A delegate field: assigning it replaces the handler, and while it is null submits are
        /// dropped.
        /// </summary>
        public EventHandler Submitted;

        public EntryActionBar()
        {
            Entry = new ExtendedEntry
            {
                Margin = new Thickness(10, 0, 0, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            Entry.Completed += HandleSubmitted;

            Label = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Star,
                View = Entry,
            });

            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Auto,
                View = new ContentView
                {
                    Padding = new Thickness(10, 10, 10, 10),
                    Content = Label,
                },
                Tapped = HandleSubmitted,
            });

            Styles.RegisterStylable(this);
        }

        void HandleSubmitted(object sender, EventArgs eventArgs)
        {
            Submitted?.Invoke(this, new EventArgs());
        }

        public override void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);

            BackgroundColor = theme.SecondaryColor;
            Entry.TextColor = theme.TextColor;
            Label.TextColor = theme.TextColor;

            Entry.FontSize = Styles.ContentFontSize(typeof(Entry));
            Label.FontSize = Styles.ContentFontSize(typeof(Label));
        }
    }
}
