/*
 * A busy dialog with a spinner and a message side by side and a single Cancel button. Show opens
 * it once and stores a cancel action, and repeat calls made while a dialog is current only change
 * the message. Hide asks for a negative result. The stored action runs from
 * ReturningNegativeResult when a negative result is returned.
 */
using System;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class CancelableLoadingDialog : Dialog
    {
        Action _cancelAction;
        private readonly Label _messageLabel;

        public CancelableLoadingDialog()
        {
            // Spacing is 20 on large devices and 10 otherwise. Android only indents the spinner
            // from the left, while iOS also pads above and below it and around the message.
            var margin = Utils.IsLargeDevice() ? 20 : 10;
            var layout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new ActivityIndicator {
                        IsRunning = true
                    },
                    (_messageLabel = new Label{
                        VerticalOptions = LayoutOptions.Center,
                        VerticalTextAlignment = TextAlignment.Center
                    })
                }
            };
            Content = layout;
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    ((ActivityIndicator) layout.Children[0]).Margin = new Thickness(margin, 0, 0, 0);
                    break;
                case Device.iOS:
                    ((ActivityIndicator) layout.Children[0]).Margin = new Thickness(margin, margin, 0, margin);
                    _messageLabel.Margin = new Thickness(margin);
                    break;
            }
            TitleLabel.Margin = 0;
            ContentView.Margin = 0;
            Styles.RegisterStylable(this);
        }

        protected override void Closed()
        {
            _messageLabel.Unfocus();
        }

        protected override object GetValue()
        {
            return _messageLabel.Text;
        }

        public void Hide()
        {
            ReturnNegativeResult();
        }

        public void Show(string message, Action cancelAction)
        {
            // While CurrentDialog is non-null, only the text changes; the earlier cancel action is
            // kept and the new cancelAction is ignored.
            if (CurrentDialog != null)
            {
                _messageLabel.Text = message;
                return;
            }
            /*
             * Don't show dialog until fully set up
             * Hide dialog for 10 miliseconds until we set positive text
             */
            Opacity = 0;
            _messageLabel.Text = message;
            _cancelAction = cancelAction;
            Utils.SetTimeout(10, () => {
                Opacity = 1;
            });
            // Uses an empty title and an empty positive text, with Cancel as the negative button;
            // the returned task is not awaited.
            Show("", "Cancel", "");
        }

        public override void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);
            _messageLabel.TextColor = theme.TextColor;
            _messageLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            // Sets the label's margin to bottom-only, replacing any margin set on it in the
            // constructor: 16 on large devices and 6 otherwise.
            _messageLabel.Margin = new Thickness(
                0, 0, 0,
                Utils.IsLargeDevice() ? 16 : 6
            );
        }

        protected override void ReturningNegativeResult()
        {
            // The action is cleared after one call, so a further negative result runs nothing
            // until Show stores a new action.
            _cancelAction?.Invoke();
            _cancelAction = null;
        }
    }
}
