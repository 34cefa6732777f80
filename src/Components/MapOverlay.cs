/*
 * Full-screen black layer that holds a Map showing the user's location and a close button in the
 * top-left corner. The layer starts hidden, and the close button hides it again. Callers reach the
 * map through the Map property, for example to add pins or route points before making the overlay
 * visible.
 */
using EvsaLio.Datatier;
using EvsaLio.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace EvsaLio.Components
{
    public class MapOverlay : AbsoluteLayout, IStyleable
    {
        public Map Map { get; }

        public MapOverlay()
        {
            Map = new Map
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsShowingUser = true,
            };
            // The map is sized to fill the overlay before being added as its first child, so the
            // close button added afterwards draws on top of it.
            ViewUtils.AbsoluteFill(Map);
            Children.Add(Map);

            var closeButton = new IconButton
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Label =
                {
                    Text = "\uf00d", 
                    TextColor = Color.Black
                },
            };
            closeButton.Label.FontSize = 40;
            closeButton.Clicked += (sender, args) => { IsVisible = false; };
            // Only the position is proportional, so the button stays 60 by 60 device units in the
            // top-left corner.
            Children.Add(closeButton, new Rectangle(0, 0, 60, 60), AbsoluteLayoutFlags.PositionProportional);

            BackgroundColor = new Color(0, 0, 0, 1);
            IsVisible = false;
            
            Styles.RegisterStylable(this);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
        }
    }
}
