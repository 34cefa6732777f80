/*
 * Overlay that covers its area and shows an error title and message, with prompts to try again or
 * cancel. Show fills the texts, makes the overlay visible and stores the retry callback. Hide
 * clears the texts, hides the overlay and drops the callback. A tap on the overlay or on the
 * message runs HandleTryAgainTap, which hides first and then invokes the stored callback. A tap on
 * the cancel row only hides. Colours and font sizes are applied through RefreshStyles once the
 * overlay is registered with Styles.
 */
using System;
using Xamarin.Forms;
using EvsaLio.Interfaces;

namespace EvsaLio.Components
{
    /// <summary>
    /// An overlay that displays some error text and a clickable TryAgain text.
    /// </summary>
    public class TryAgainOverlay : ContentView, IStyleable
    {
        /// <summary>
        /// Set by Show and cleared by Hide; when it is null, a retry tap only hides the overlay.
        /// </summary>
        Action _tryAgainAction;

        readonly Label _errorTitleLabel;
        readonly Label _errorMessageLabel;
        readonly Label _tryAgainLabel;
        readonly Label _cancelLabel;

        public TryAgainOverlay()
        {
            // Keeps content that overflows, such as a long message, from drawing outside the
            // overlay.
            IsClippedToBounds = true;

            _errorTitleLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.EndAndExpand,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 15)
            };
            _errorMessageLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            _tryAgainLabel = new Label
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                Text = "Tap to try again",
                Margin = new Thickness(0, 15)
            };
            var cancelContainer = new ContentView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Content = _cancelLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    FontAttributes = FontAttributes.Bold,
                    Text = "Cancel",
                    Margin = new Thickness(0, 30, 0, 30)
                }
            };
            
            // The title is pushed down and the retry prompt pushed up, so the message sits between
            // them. The message is inside a ScrollView so long text scrolls instead of pushing the
            // prompts away.
            var stackLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    _errorTitleLabel,
                    new ScrollView
                    {
                        Orientation = ScrollOrientation.Vertical,
                        Content = _errorMessageLabel
                    },
                    _tryAgainLabel,
                    cancelContainer
                }
            };

            this.Content = stackLayout;

            this.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(HandleTryAgainTap)
            });
            // The message label gets its own recognizer so taps on the message text also retry.
            _errorMessageLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(HandleTryAgainTap)
            });
            // A separate recognizer on the full-width cancel row makes taps there hide the
            // overlay.
            cancelContainer.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(HandleCancelTap)
            });

            Styles.RegisterStylable(this);
        }

        void HandleCancelTap(object sender)
        {
            this.Hide();
        }

        void HandleTryAgainTap(object sender)
        {
            // Copied first because Hide nulls the field. Invoking after Hide lets the callback
            // call Show again without Hide wiping the new state.
            var tryAgainAction = _tryAgainAction;
            this.Hide();

            tryAgainAction?.Invoke();
        }

        public void Hide()
        {
            _errorTitleLabel.Text = "";
            _errorMessageLabel.Text = "";
            IsVisible = false;
            // Dropping the callback means a later tap after a cancel cannot run a stale retry.
            _tryAgainAction = null;
        }

        public void Show(string errorTitle, string errorMessage, Action tryAgainAction)
        {
            _errorTitleLabel.Text = errorTitle;
            _errorMessageLabel.Text = errorMessage;
            // There is no check on tryAgainAction; a null one makes a retry tap just hide the
            // overlay.
            IsVisible = true;
            _tryAgainAction = tryAgainAction;
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            BackgroundColor = theme.BackgroundColor;
            _errorTitleLabel.TextColor = theme.TextColor;
            _errorMessageLabel.TextColor = theme.TextColor;
            _tryAgainLabel.TextColor = theme.TextColor;
            _cancelLabel.TextColor = theme.TextColor;

            _errorTitleLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            _errorMessageLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            _tryAgainLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
            _cancelLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
        }
    }
}
