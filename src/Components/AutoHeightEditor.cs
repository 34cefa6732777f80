/*
 * An editor that asks for re-measurement on every text change, so its layout can grow or shrink
 * with the text, and takes its colors from the theme.
 */
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class AutoHeightEditor : Editor, Interfaces.IStyleable
    {
        public AutoHeightEditor()
        {
            TextChanged += (object sender, TextChangedEventArgs e) => {
                InvalidateMeasure();
            };
            Styles.RegisterStylable(this);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            // Android gets a transparent background and iOS gets the primary color; other
            // platforms keep what they had.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    BackgroundColor = Color.Transparent;
                    break;
                case Device.iOS:
                    BackgroundColor = theme.PrimaryColor;
                    break;
            }
            TextColor = theme.TextColor;
        }
    }
}
