/*
 * Stack that lines up small indicator views against one edge. Any change to Indicators clears and
 * re-adds every child, and the layout hides itself when it is empty. Side picks the edge, and the
 * indicator farthest from that edge gets an expanding option so that it absorbs the leftover
 * space.
 */
using System.Collections.ObjectModel;
using System.Linq;
using EvsaLio.Datatier.Maindefs;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class IndicatorLayout : StackLayout
    {
        public readonly ObservableCollection<IndicatorView> Indicators = new ObservableCollection<IndicatorView>();
        /// <summary>
        /// This field is read only inside Update, so changing it has no effect until Indicators
        /// next changes.
        /// </summary>
        public Side Side;

        public IndicatorLayout()
        {
            IsVisible = false;
            Indicators.CollectionChanged += (sender, args) => { Update(); };
        }

        private void Update()
        {
            Children.Clear();

            // With Side.Start and items A, B and C, item C expands; with the other side, item A
            // expands. On an empty list this is null and the loop below never runs.
            IndicatorView lastItem = Side == Side.Start ? Indicators.LastOrDefault() : Indicators.FirstOrDefault();
            LayoutOptions notLastLayoutOptions = Side == Side.Start ? LayoutOptions.Start : LayoutOptions.End;
            LayoutOptions lastLayoutOptions =
                Side == Side.Start ? LayoutOptions.StartAndExpand : LayoutOptions.EndAndExpand;

            foreach (IndicatorView indicatorView in Indicators)
            {
                LayoutOptions layoutOptions = indicatorView == lastItem ? lastLayoutOptions : notLastLayoutOptions;

                // Only the axis that matches the stack's orientation is set. The cross axis keeps
                // whatever the indicator already had.
                if (Orientation == StackOrientation.Horizontal)
                    indicatorView.HorizontalOptions = layoutOptions;
                else
                    indicatorView.VerticalOptions = layoutOptions;

                Children.Add(indicatorView);
            }

            // Starts hidden in the constructor and becomes visible as soon as at least one
            // indicator is present.
            IsVisible = Children.Count > 0;
        }
    }
}
