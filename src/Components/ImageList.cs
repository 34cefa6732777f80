/*
 * Shows a horizontally scrolling strip of images above a footer with an image count and a camera
 * button. Callers add or remove Image views through the public Images collection. Every change
 * rebuilds the strip from scratch, newest first, and rewrites the count. The button only raises
 * TakePhoto and leaves the capture to whoever subscribes. Colours and font sizes come from the
 * shared theme through RefreshStyles, after the control registers with Styles.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class ImageList : ContentView, IStyleable
    {
        /// <summary>
        /// This collection is the source of truth for the strip. The children of _topStackLayout
        /// are rebuilt from it, so edits should go here and not to the stack directly.
        /// </summary>
        public readonly ObservableCollection<Image> Images;
        private readonly StackLayout _topStackLayout;
        private readonly StackLayout _bottomStackLayout;
        private readonly Label _imageCountLabel;
        private readonly IconButton _takePhotoButton;
        private readonly ScrollView _scrollView;
        
        /// <summary>
        /// Raised with this control as sender when the footer button is clicked. The click handler
        /// tolerates a null delegate when nobody has subscribed.
        /// </summary>
        public EventHandler TakePhoto;

        private bool _footerIsVisible;

        /// <summary>
        /// The setter copies the value onto the footer stack. The field starts true to match the
        /// footer's default visibility.
        /// </summary>
        public bool FooterIsVisible
        {
            get => _footerIsVisible;
            set
            {
                _footerIsVisible = value;
                _bottomStackLayout.IsVisible = value;
            }
        }

        public ImageList()
        {
            Images = new ObservableCollection<Image>();
            _footerIsVisible = true;
            
            // Hooked up before any image can be added, so every later change to Images redraws the
            // strip.
            Images.CollectionChanged += HandleImagesOnCollectionChanged;

            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Children =
                {
                    (_scrollView = new ScrollView
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = ScrollOrientation.Horizontal,
                        Content = _topStackLayout = new StackLayout
                        {
                            Margin = 5,
                            Spacing = 5,
                            HeightRequest = 150,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Orientation = StackOrientation.Horizontal
                        }
                    }),
                    (_bottomStackLayout = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            (_imageCountLabel = new Label
                            {
                                Margin = 10,
                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                VerticalTextAlignment = TextAlignment.Center,
                                Text = "0 Total",
                            }),
                            (_takePhotoButton = new IconButton
                            {
                                Padding = new Thickness(80, 10, 10, 10),
                                HorizontalOptions = LayoutOptions.EndAndExpand,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Label =
                                {
                                    Text = "\uf030", // Camera
                                },
                                Clicked = (sender, e) => { TakePhoto?.Invoke(this, new EventArgs()); },
                            })
                        }
                    })
                },
            };
            
            Styles.RegisterStylable(this);
        }

        private void HandleImagesOnCollectionChanged(object o, NotifyCollectionChangedEventArgs e)
        {
            // All children are cleared and re-added whatever kind of change happened, so adds,
            // removes, moves and resets all leave the strip in sync, at the cost of a full rebuild
            // each time.
            _topStackLayout.Children.Clear();
            _imageCountLabel.Text = Images.Count + " Total";
            // Walking backwards puts the most recently added image first. With images A, B and C
            // the strip shows C, B, A and the label reads "3 Total".
            for (int i = Images.Count - 1; i >= 0; i--)
                _topStackLayout.Children.Add(Images[i]);
        }

        /// <summary>
        /// The strip background uses the primary colour and the footer uses the secondary colour.
        /// The button icon uses the header font size, so it renders larger than the count text.
        /// </summary>
        public void RefreshStyles(Styles.Theme theme)
        {
            _scrollView.BackgroundColor = theme.PrimaryColor;
            
            _bottomStackLayout.BackgroundColor = theme.SecondaryColor;
            
            _imageCountLabel.TextColor = theme.TextColor;
            _imageCountLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            
            _takePhotoButton.Label.TextColor = theme.TextColor;
            _takePhotoButton.Label.FontSize = Styles.HeaderFontSize(typeof(Label));
        }
    }
}
