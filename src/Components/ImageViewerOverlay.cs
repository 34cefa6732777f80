/*
 * Full-screen layer that loads an image from a URL and shows a spinner while it loads. ShowUrl
 * makes the layer opaque black and visible before awaiting the load. The close button hides the
 * layer and drops the image source. The constructor does not hide the layer, so the host decides
 * its initial visibility.
 */
using System;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class ImageViewerOverlay : AbsoluteLayout, IStyleable
    {
        private readonly ActivityIndicator _activityIndicator;

        private readonly Image _image;

        public ImageViewerOverlay()
        {
            Children.Add(_image = ViewUtils.AbsoluteFill(new Image
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            }));

            _activityIndicator = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = false
            };
            // The spinner is set to white on iOS so it stays visible against the black background
            // that ShowUrl sets.
            if (Device.RuntimePlatform == Device.iOS)
                _activityIndicator.Color = Color.White;
            // All-proportional bounds centre the spinner and size it to a fifth of the overlay in
            // each dimension.
            Children.Add(_activityIndicator, new Rectangle(0.5, 0.5, 0.2, 0.2), AbsoluteLayoutFlags.All);
            
            // The close button
            IconButton closeButton = new IconButton
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Label = { FontSize = 40, Text = "\uf00d", TextColor = Color.White },
            };
            closeButton.Clicked += (sender, args) =>
            {
                IsVisible = false;
                // Clearing the source means a later ShowUrl does not flash the previous image
                // while the new one loads.
                _image.Source = null;
            };
            // Only the position is proportional: 0,0 pins the button to the top-left corner, while
            // the 60 by 60 size stays in device units.
            Children.Add(closeButton, new Rectangle(0, 0, 60, 60), AbsoluteLayoutFlags.PositionProportional);
            
            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// This method is async void, so callers cannot await it or catch load failures. The
        /// spinner is hidden only once the awaited source has been assigned.
        /// </summary>
        public async void ShowUrl(string url)
        {
            BackgroundColor = new Color(0, 0, 0, 1);
            IsVisible = true;
            _activityIndicator.IsVisible = true;
            _image.Source = await Utils.ImageSourceFromUrl(url);
            _activityIndicator.IsVisible = false;
        }

        public void RefreshStyles(Styles.Theme theme)
        {
        }
    }
}
