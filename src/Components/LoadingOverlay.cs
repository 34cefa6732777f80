/*
 * Semi-transparent overlay with a spinner, a message and an optional cancel row. Show and Hide are
 * counted, so nested callers can share one overlay: it stays up until each Show has been matched
 * by a Hide. All state changes are queued to the main thread, so these methods can be called from
 * background work, and the changes apply in the order they were queued. Tapping cancel hides the
 * overlay and then runs the action passed to the latest Show.
 */
using System;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class LoadingOverlay : AbsoluteLayout, IStyleable
    {
        /// <summary>
        /// Holds the action from the most recent Show; each Show replaces the earlier caller's
        /// action, even with null.
        /// </summary>
        private Action _cancelAction;
        /// <summary>
        /// This counter is changed only inside main-thread callbacks, so increments and decrements
        /// never interleave.
        /// </summary>
        private long _showCalls;

        private readonly Label _label;
        private readonly Label _cancelLabel;
        private readonly ContentView _cancelContentView;

        public string Text
        {
            get => _label.Text;
            set => _label.Text = value;
        }

        public LoadingOverlay()
        {
            var activityIndicator = new ActivityIndicator {IsRunning = true};
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                activityIndicator.Color = Color.White;
            AbsoluteLayout.SetLayoutBounds(activityIndicator, new Rectangle(0.5, 0.5, 0.2, 0.2));
            AbsoluteLayout.SetLayoutFlags(activityIndicator, AbsoluteLayoutFlags.All);
            
            _label = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            AbsoluteLayout.SetLayoutFlags(_label, AbsoluteLayoutFlags.All);
            // The label spans the full width and sits just below the spinner, at 0.6 of the
            // overlay's height.
            AbsoluteLayout.SetLayoutBounds(_label, new Rectangle(0.5, 0.6, 1, 0.1));

            _cancelContentView = new ContentView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Content = _cancelLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, 20, 0, 20),
                    Text = "Cancel"
                }
            };

            _cancelContentView.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Hide is only queued here, while the action runs at once. If the action calls
                    // Show, that Show is queued after this Hide, so the overlay ends up visible.
                    Hide();
                    _cancelAction?.Invoke();
                })
            });

            AbsoluteLayout.SetLayoutBounds(_cancelContentView, new Rectangle(0.5, 0.7, 1, 0.1));
            AbsoluteLayout.SetLayoutFlags(_cancelContentView, AbsoluteLayoutFlags.All);

            Children.Add(activityIndicator);
            Children.Add(_label);
            Children.Add(_cancelContentView);

            Styles.RegisterStylable(this);
        }

        public void Hide()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                // Example: Show, Show, Hide leaves the count at 1 and the overlay visible. A
                // second Hide brings it to 0, which clears the text and hides the overlay.
                if (--_showCalls > 0) return;

                _label.Text = "";

                IsVisible = false;
            });
        }

        public void Show(string text, Action cancelAction = null)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                _showCalls++;
                _label.Text = text ?? "";
                _cancelAction = cancelAction;
                // The cancel row is shown only when an action was supplied.
                _cancelContentView.IsVisible = _cancelAction != null;

                IsVisible = true;
            });
        }
        
        /// <summary>
        /// Changes only the text and visibility and leaves the counter alone, so closing still
        /// depends on Hide matching earlier Show calls. Passing null text clears the label.
        /// </summary>
        public void Update(string text = null)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                _label.Text = text ?? "";

                IsVisible = true;
            });
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            _label.TextColor = Color.White;
            _label.FontSize = Styles.ContentFontSize(typeof(Label));
            
            _cancelLabel.TextColor = Color.White;
            _cancelLabel.FontSize = Styles.ContentFontSize(typeof(Label));

            // Black at half opacity dims the page behind the overlay without hiding it.
            BackgroundColor = new Color(0, 0, 0, 0.5);
        }
    }
}
