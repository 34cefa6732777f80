/*
 * Describes one column of a header bar: a view, the width its column should get and a tap
 * callback. The two factories build the usual kinds of column. The icon column is sized to its
 * content (GridLength.Auto), and the title column takes the remaining width (GridLength.Star). A
 * header reads GridLength and View when it lays out its columns, and taps on the view are
 * forwarded to Tapped.
 */
using System;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class FormHeaderSection
    {
        private View _view;

        public View View
        {
            get => _view;
            // Each assignment attaches a new tap recognizer to the given view, which raises Tapped
            // with this section as sender and null event args.
            set
            {
                _view = value;
                _view.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() => Tapped?.Invoke(this, null))
                });
            }
        }

        public static FormHeaderSection CreateIconSection(string text, Thickness? padding = null)
        {
            var label = new Label {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Text = text,
                TextColor = Color.White,
                FontSize = 25,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            // The icon font is referenced per platform: iOS takes the family name, and Android
            // takes the asset file plus the family. On other platforms the label keeps the default
            // font.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    label.FontFamily = "fontawesome";
                    break;
                case Device.Android:
                    label.FontFamily = "fontawesome.ttf#fontawesome";
                    break;
            }

            // Padding is 10 on every side when no padding is passed.
            return new FormHeaderSection
            {
                GridLength = GridLength.Auto,
                View = new ContentView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.Transparent,
                    Padding = padding ?? 10,
                    Content = label
                }
            };
        }

        public static FormHeaderSection CreateTitleSection(string text, TextAlignment horizontalTextAlignment=TextAlignment.Center)
        {
            // The font size is the platform's Large named size on large devices and Medium
            // otherwise.
            return new FormHeaderSection
            {
                GridLength = GridLength.Star,
                View = new ContentView
                {
                    BackgroundColor = Color.Transparent,
                    Padding = 10,
                    Content = new Label
                    {
                        Text = text,
                        TextColor = Color.White,
                        FontSize = Device.GetNamedSize(
                            Utils.IsLargeDevice()
                                ? NamedSize.Large
                                : NamedSize.Medium,
                            typeof(Label)
                        ),
                        HorizontalTextAlignment = horizontalTextAlignment,
                        VerticalTextAlignment = TextAlignment.Center
                    }
                }
            };
        }

        public EventHandler Tapped;
        public GridLength GridLength;
    }
}
