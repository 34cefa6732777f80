/*
 * Shows a request-queue indicator as one of three icon glyphs with a count drawn over it. All four
 * labels share the single grid cell. Update decides from the busy flag and the count which icon is
 * visible and what the count reads, and the Count and IsBusy setters call it on every change.
 * Colours come from RefreshStyles once the badge is registered with Styles, and every label turns
 * red while IsErrored is set.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class RequestQueueBadge : Grid, Interfaces.IStyleable
    {
        bool _isBusy = false;
        bool _isErrored = false;

        int _count = 0;

        readonly Label _queueEmptyLabel;
        readonly Label _queueOccupiedLabel;
        readonly Label _queueBusyLabel;
        readonly Label _countLabel;

        /// <summary>
        /// Write-only; each set recalculates which icon shows and what the count reads.
        /// </summary>
        public int Count
        {
            set { _count = value; Update(); }
        }

        public double FontSize
        {
            set 
            { 
                _queueEmptyLabel.FontSize = value; 
                _queueOccupiedLabel.FontSize = value;
                _queueBusyLabel.FontSize = value;
                // The count sits inside the icon, so it is drawn 15 points smaller but never below
                // 1: a size of 30 gives 15, and a size of 10 gives 1.
                _countLabel.FontSize = Math.Max(1, value - 15);
            }
        }

        public bool IsBusy
        {
            set { _isBusy = value; Update(); }
        }

        public bool IsErrored
        {
            get { return _isErrored; }
            // Goes through Styles.RefreshStyle rather than Update, because the error flag only
            // changes the colours that RefreshStyles picks.
            set { _isErrored = value; Styles.RefreshStyle(this); }
        }

        public RequestQueueBadge()
        {
            this.FillAndExpand();

            _queueEmptyLabel = new Label
            {
                Text = "\uf05d"
            };
            _queueOccupiedLabel = new Label
            {
                Text = "\uf10c"
            };
            _queueBusyLabel = new Label
            {
                Text = "\uf1ce"
            };

            foreach (var label in new Label[] { _queueEmptyLabel, _queueOccupiedLabel, _queueBusyLabel })
            {
                label.VerticalOptions = LayoutOptions.FillAndExpand;
                label.HorizontalTextAlignment = TextAlignment.Center;
                label.VerticalTextAlignment = TextAlignment.Center;
                label.LabelSetCustomFont("fontawesome");
            }
            // Only the busy icon is rotated; Update hides it whenever the badge is not busy.
            _queueBusyLabel.RotateForever();

            _countLabel = new Label
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            RowDefinitions = ViewUtils.RowDefinitions(GridLength.Auto);
            ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Auto);

            Children.Add(_queueEmptyLabel, 0, 0);
            Children.Add(_queueOccupiedLabel, 0, 0);
            Children.Add(_queueBusyLabel, 0, 0);
            // Added last, so the count text sits on top of whichever icon is visible.
            Children.Add(_countLabel, 0, 0);

            // Sets the starting state before anything is assigned: a count of 0 and not busy shows
            // the empty icon with blank count text.
            Update();
            Styles.RegisterStylable(this);
        }

        void Update()
        {
            // Busy wins over the count: with IsBusy true and a count of 3, only the busy icon
            // shows, yet the count label still reads 3.
            _queueEmptyLabel.IsVisible = !_isBusy && _count == 0;
            _queueOccupiedLabel.IsVisible = !_isBusy && _count > 0;
            _queueBusyLabel.IsVisible = _isBusy;
            _countLabel.Text = _count > 0 ? _count.ToString() : "";
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            _queueEmptyLabel.TextColor = _isErrored ? Color.Red : theme.TextColor;
            _queueOccupiedLabel.TextColor = _isErrored ? Color.Red : theme.TextColor;
            _queueBusyLabel.TextColor = _isErrored ? Color.Red : theme.TextColor;
            _countLabel.TextColor = _isErrored ? Color.Red : theme.TextColor;
        }
    }
}
