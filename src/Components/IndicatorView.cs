/*
 * Small coloured tag whose text turns black or white depending on how light the background is, so
 * the text stays readable. The chosen colour is stored and reapplied on every theme refresh.
 */
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class IndicatorView : ContentView, IStyleable
    {
        private readonly Label _label;
        private Color _color;

        public string Text
        {
            get => _label.Text;
            set => _label.Text = value;
        }

        public Color Color
        {
            get => _color;
            set
            {
                // The colour is stored separately so RefreshStyles can restore it after a theme
                // change.
                _color = BackgroundColor = value;
                // Weighted brightness decides the text colour. Pure yellow (R 1, G 1, B 0) scores
                // 0.89 and gets black text, while pure blue scores 0.11 and gets white text.
                // Transparent always gets black.
                _label.TextColor = (value == Color.Transparent ||
                                    value.R * 0.3 + value.G * 0.59 + value.B * 0.11 >= 0.75)
                    ? Color.Black
                    : Color.White;
            }
        }

        public string FontName
        {
            set => ViewUtils.LabelSetCustomFont(_label, value);
        }

        public IndicatorView()
        {
            _label = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center
            };

            Padding = new Thickness(2, 0, 2, 0);
            Content = _label;
            
            Styles.RegisterStylable(this);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            // Reapplies the stored colour and ignores the theme's own colours.
            BackgroundColor = _color;
        }
    }
}
