/*
 * A message dialog built on Dialog. The message sits in a label that forms the whole dialog
 * content, and that label's text is also what GetValue returns. Closing only takes focus off the
 * label.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class AlertDialog : Dialog
    {
        public AlertDialog()
        {
            _messageLabel = new Label();
            Content = _messageLabel;
            Styles.RegisterStylable(this);
        }

        private readonly Label _messageLabel;

        protected override void Closed()
        {
            _messageLabel.Unfocus();
        }

        protected override object GetValue()
        {
            return _messageLabel.Text;
        }

        /// <summary>
        /// The one-button form passes null as the positive text, so only the negative button is
        /// given text.
        /// </summary>
        public Task<Result> Show(string title, string message, string negative)
        {
            _messageLabel.Text = message;
            return base.Show(title, negative, null);
        }

        /// <summary>
        /// The two-button form passes the positive text to base.Show, while the one-button form
        /// passes null there.
        /// </summary>
        public Task<Result> Show(string title, string message, string positive, string negative)
        {
            /*
             * Don't show dialog until fully set up
             * Hide dialog for 10 miliseconds until we set positive text
             */
            Opacity = 0;
            _messageLabel.Text = message;
            Utils.SetTimeout(10, () => {
                Opacity = 1;
            });
            return base.Show(title, negative, positive);
        }

        /// <summary>
        /// The bottom margin under the message is 16 on large iOS devices, 10 on other iOS devices
        /// and 0 on every other platform.
        /// </summary>
        public override void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);
            _messageLabel.TextColor = theme.TextColor;
            _messageLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            _messageLabel.Margin = new Thickness(
                0, 0, 0,
                (Device.RuntimePlatform == Device.iOS)
                    ? (Utils.IsLargeDevice() ? 16 : 10) : 0
            );
        }
    }
}
