/*
 * Extends the Xamarin.Forms map with an observable list of route positions and a set of polyline
 * style values. This class only stores them: it draws nothing itself, and its theme hook does
 * nothing.
 */
using System.Collections.ObjectModel;
using EvsaLio.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace EvsaLio.Components
{
    /// <summary>
    /// Plain style values for a route line, with alpha and width held as floats.
    /// </summary>
    public class RouteMapPolylineOptions
    {
        public Color StrokeColor;
        public Color FillColor;
        public float Alpha;
        public float LineWidth;
    }

    public class Map : Xamarin.Forms.Maps.Map, IStyleable
    {
        public ObservableCollection<Position> RouteCoordinates;
        public RouteMapPolylineOptions PolylineOptions;

        public Map()
        {
            RouteCoordinates = new ObservableCollection<Position>();

            // The defaults give a fully opaque line of width 3.
            PolylineOptions = new RouteMapPolylineOptions
            {
                StrokeColor = Color.FromHex("235c84"),
                FillColor = Color.FromHex("2e74a6"),
                Alpha = 1,
                LineWidth = 3,
            };
            
            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Clears the route and the pins but keeps PolylineOptions.
        /// </summary>
        public void Reset()
        {
            RouteCoordinates.Clear();
            Pins.Clear();
        }

        public void RefreshStyles(Styles.Theme theme)
        {
        }
    }
}
