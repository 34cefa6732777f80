/*
 * Thin line view whose orientation and thickness can change after construction; each change
 * re-runs Update.
 */
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class Separator : BoxView
    {
        bool _isVertical = false;
        public bool IsVertical
        {
            get { return _isVertical; }
            set { _isVertical = value; Update(); }
        }

        double _thickness = 1;
        public double Thickness
        {
            get { return _thickness; }
            set { _thickness = value; Update(); }
        }

        public Separator()
        {
            Update();
        }

        void Update()
        {
            HorizontalOptions = _isVertical ? LayoutOptions.End : LayoutOptions.FillAndExpand;
            VerticalOptions = _isVertical ? LayoutOptions.FillAndExpand : LayoutOptions.End;

            // A vertical line uses the thickness as its width and fills the height; a horizontal
            // line uses it as its height and fills the width.
            if (_isVertical)
            {
                WidthRequest = _thickness;
                return;
            }
            HeightRequest = _thickness;

        }
    }
}
