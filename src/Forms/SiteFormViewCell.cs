/*
 * Builds a list cell showing a tracking number and part on one row. Below that is a three-row grid
 * of site headers and values, set beside an IndicatorLayout and followed by a faint separator. The
 * cell exposes its content view so callers fill the public labels directly, and no value text is
 * set here. The content registers itself with Styles and applies the current theme on
 * construction; RefreshStyles holds every theme-dependent setting.
 */
using EvsaLio.Components;
using EvsaLio.Datatier;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Forms
{
    public class SiteFormViewCell : ViewCell
    {
		public SiteFormViewCellContent Content;
        
        public SiteFormViewCell()
        {
			// View and Content point to the same object, so label changes made through Content
			// show in the cell.
			View = Content = new SiteFormViewCellContent();
        }
    }

    public class SiteFormViewCellContent : ContentView, IStyleable
    {
        public readonly Label TrackingNumberLabel;
        public readonly Label PartLabel;
        public readonly Label StartingSiteLabel;
		public readonly Label EndingSiteLabel;
		public readonly Label FinalHubSiteLabel;
		public readonly Label StartingSiteHeaderLabel;
		public readonly Label EndingSiteHeaderLabel;
		public readonly Label FinalHubSiteHeaderLabel;
		
		public readonly IndicatorLayout IndicatorLayout;
		
		readonly Separator _separator;

        public SiteFormViewCellContent()
        {
			TrackingNumberLabel = new Label
			{
				FontAttributes = FontAttributes.Bold
			};

			// EndAndExpand pushes the part label to the right edge of the row it shares with the
			// tracking number.
			PartLabel = new Label
			{
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};

			StartingSiteLabel = new Label
			{
				FontAttributes = FontAttributes.Bold
			};
			
			EndingSiteLabel = new Label
			{
				FontAttributes = FontAttributes.Bold
			};
			
			FinalHubSiteLabel = new Label
			{
				FontAttributes = FontAttributes.Bold
			};
			
			// Header labels get fixed text and half opacity here. RefreshStyles gives them the
			// same color as the values, so opacity alone sets them apart.
			StartingSiteHeaderLabel = new Label
			{
				Text = "From",
				Opacity = .5
			};
			
			EndingSiteHeaderLabel = new Label
			{
				Text = "Destination",
				Opacity = .5
			};
			
			FinalHubSiteHeaderLabel = new Label
			{
				Text = "Final Hub",
				Opacity = .5
			};
			
			IndicatorLayout = new IndicatorLayout
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			
			_separator = new Separator
			{
				Opacity = .1
			};

			// Holds the three site rows; column 0 sizes to the widest header and column 1 takes
			// the remaining width.
			Grid dates = new Grid()
			{
				ColumnSpacing = 7,
				RowSpacing = 7,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Auto, GridLength.Star),
				RowDefinitions = ViewUtils.RowDefinitions(GridLength.Auto, GridLength.Auto,GridLength.Auto)
			};
			
			// Children.Add takes column then row, so each header sits in column 0 and its value
			// sits in column 1 of the same row.
			dates.Children.Add(StartingSiteHeaderLabel, 0, 0);
			dates.Children.Add(StartingSiteLabel, 1, 0);
			
			dates.Children.Add(EndingSiteHeaderLabel, 0, 1);
			dates.Children.Add(EndingSiteLabel, 1, 1);

			dates.Children.Add(FinalHubSiteHeaderLabel, 0, 2);
			dates.Children.Add(FinalHubSiteLabel, 1, 2);

			// Zero spacing in the outer stack makes the separator touch the padded block above it.
			Content = new StackLayout()
            {
                Spacing = 0,
                Children = {
					new StackLayout()
					{
						Spacing = 7,
						Padding = 10,
						Children =
						{
	                        new StackLayout()
	                        {
	                            Orientation = StackOrientation.Horizontal,
	                            HorizontalOptions = LayoutOptions.FillAndExpand,
	                            Children =
	                            {
	                                TrackingNumberLabel,
	                                PartLabel
	                            }
	                        },

	                        new StackLayout()
	                        {
	                            Orientation = StackOrientation.Horizontal,
	                            Children =
	                            {
		                            dates, 
		                            IndicatorLayout
		                        }
	                        },
						}
	                },
                    _separator
                }
            };
            
			// The first RefreshStyles call applies the current theme immediately, so the cell is
			// styled before any later theme change.
			Styles.RegisterStylable(this);
			RefreshStyles(Styles.CurrentTheme);
        }

        /// <summary>
        /// Leaves opacity alone, so the dimmed headers and faint separator keep their look across
        /// theme changes. The background is transparent so the list behind shows through. All
        /// labels and the separator take the theme text color. The top row uses the content font
        /// size, and site headers and values use the smaller size.
        /// </summary>
        public void RefreshStyles(Styles.Theme theme)
        {
            BackgroundColor = Color.Transparent;

            TrackingNumberLabel.TextColor = theme.TextColor;
            PartLabel.TextColor = theme.TextColor;
            StartingSiteLabel.TextColor = theme.TextColor;
            EndingSiteLabel.TextColor = theme.TextColor;
            FinalHubSiteLabel.TextColor = theme.TextColor;

            StartingSiteHeaderLabel.TextColor = theme.TextColor;
            EndingSiteHeaderLabel.TextColor = theme.TextColor;
            FinalHubSiteHeaderLabel.TextColor = theme.TextColor;
            
			TrackingNumberLabel.FontSize = Styles.ContentFontSize(typeof(Label));
			PartLabel.FontSize = Styles.ContentFontSize(typeof(Label));

			StartingSiteLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
            EndingSiteLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
            FinalHubSiteLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));

            StartingSiteHeaderLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
            EndingSiteHeaderLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
            FinalHubSiteHeaderLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));

            _separator.BackgroundColor = theme.TextColor;
		}
    }
}
