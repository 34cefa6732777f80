/*
 * A padded, transparent content view that holds one centred label for an icon-font glyph; the font
 * family string is chosen per platform, and a tap raises Clicked with the button as sender.
 */
using System;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class IconButton : ContentView
    {
        public readonly Label Label;

        public EventHandler Clicked;

        public IconButton()
        {
            BackgroundColor = Color.Transparent;
            Padding = new Thickness(10);

            Content = Label = new Label()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            // Android names the font by asset file and family, iOS by family name alone; other
            // platforms keep the default font.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    Label.FontFamily = "fontawesome.ttf#fontawesome";
                    break;
                case Device.iOS:
                    Label.FontFamily = "fontawesome";
                    break;
            }

            // Clicked is a public field that is null-checked on each tap, so a tap does nothing
            // until a handler is assigned.
            GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    Clicked?.Invoke(this, new EventArgs());
                })
            });
        }
    }
}
