/*
 * Shows a single icon glyph in a custom font, colored by connection state. Setting IsConnected or
 * IsFakeDisconnected stores the flag and asks Styles to refresh, which calls RefreshStyles. The
 * glyph takes the theme's text color only when the badge is connected and not marked as
 * fake-disconnected, and turns red otherwise.
 */
using EvsaLio.Interfaces;
using Xamarin.Forms;
namespace EvsaLio.Components
{
    public class ConnectionBadge : Grid, IStyleable
    {
        /// <summary>
        /// Write-only, and passes the size straight to the glyph label.
        /// </summary>
        public double FontSize { 
            set {
                _connectedLabel.FontSize = value;
            }
        }

        public bool IsConnected { 
            get {
                return _isConnected; 
            } 
            set {
                _isConnected = value;
                Update();
            }
        }

        public bool IsFakeDisconnected { 
            get {
                return _isFakeDisconnected; 
            } 
            set {
                _isFakeDisconnected = value;
                Update();
            }
        }

        bool _isConnected = false; // Internal var for some reason cannot define a class var named "IsConnected"
        bool _isFakeDisconnected = false;
        readonly Label _connectedLabel;

        public ConnectionBadge() : base()
        {
            this.FillAndExpand();

            _connectedLabel = new Label() { 
                Text = "\uF1EB",
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            _connectedLabel.LabelSetCustomFont("fontawesome");

            RowDefinitions = ViewUtils.RowDefinitions(GridLength.Auto);
            ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Auto);

            Children.Add(_connectedLabel, 0, 0);

            Styles.RegisterStylable(this);
            // Applies the starting color, which is red because both flags start as false.
            Update();
        }

        void Update()
        {
            Styles.RefreshStyle(this);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            // For example, IsConnected true with IsFakeDisconnected true gives red, and
            // IsConnected true with IsFakeDisconnected false gives the theme color.
            _connectedLabel.TextColor = ((_isConnected && !_isFakeDisconnected)) ? theme.TextColor : Color.Red;
        }
    }
}
