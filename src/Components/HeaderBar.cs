/*
 * Builds the top bar: a left section that stacks a fixed title over an optional subtitle, and a
 * right "Menu" label whose tap raises ShowGlobalMenu. RebuildLayout wraps the inherited grid
 * together with a separator. HeightRequest keeps the inner views in step with the bar, and
 * SetSecondaryLabelText rebuilds the title stack whenever the subtitle changes.
 */
using System;
using EvsaLio.Forms;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class HeaderBar : ActionBar, IStyleable
    {
        private readonly Label _primaryLabel, _secondaryLabel;
        private readonly StackLayout _stackLayout;
        
        public EventHandler ShowGlobalMenu;
        private readonly Label _menuLabel;
        private readonly ContentView _menuLabelContentView;

        private readonly Separator _separator;

        /// <summary>
        /// Hides the base property rather than overriding it, so only assignments made through a
        /// HeaderBar-typed reference also resize the title stack and the menu container.
        /// </summary>
        public new double HeightRequest
        {
            get => base.HeightRequest;
            set
            {
                base.HeightRequest = value;
                _stackLayout.HeightRequest = value;
                _menuLabelContentView.HeightRequest = value;
            }
        }
        
        public HeaderBar()
        {
            _primaryLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand, Text = "EvsaLio Mobile", VerticalOptions = LayoutOptions.CenterAndExpand
            };
            _secondaryLabel = new Label() {
                HorizontalOptions = LayoutOptions.StartAndExpand, Text = "", VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            _menuLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = "Menu"
            };
            
            _separator = new Separator {IsVertical = false, Thickness = 5};
            
            // The stack starts empty; the SetSecondaryLabelText call at the end of the constructor
            // fills it.
            Sections.Add(new FormHeaderSection() {
                GridLength = GridLength.Star,
                View = _stackLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0,
                },
            });
            
            Sections.Add(new FormHeaderSection()
            {
                GridLength = GridLength.Auto, View = _menuLabelContentView = new ContentView()
                {
                    Padding = new Thickness(20, 0, 10, 0),
                    Content = _menuLabel,
                }, Tapped = HandleSectionTapped
            });
            
            Styles.RegisterStylable(this);
            // Called with null so the bar starts with only the centred title and a 10-unit left
            // margin.
            SetSecondaryLabelText(null);
        }
        
        
        /// <summary>
        /// Raises ShowGlobalMenu with the bar as sender, not the tapped view.
        /// </summary>
        private async void HandleSectionTapped(object sender, EventArgs e)
        {
            ShowGlobalMenu?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The base runs first, then Content is replaced by a horizontal stack holding _grid and
        /// the separator; only this override puts the separator on screen.
        /// </summary>
        protected override void RebuildLayout()
        {
            base.RebuildLayout();
            
            Content = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children =
                {
                    _grid,
                    _separator,
                }
            };
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);
            
            _primaryLabel.TextColor = theme.TextColor;
            _primaryLabel.FontSize = Styles.HeaderFontSize(typeof(Label));
            _secondaryLabel.TextColor = theme.TextColor;
            _secondaryLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
            _menuLabel.TextColor = theme.TextColor;
            _menuLabel.FontSize = Styles.HeaderFontSize(typeof(Label));
            
            _separator.BackgroundColor = theme.SecondaryColor;
        }

        /// <summary>
        /// Null or whitespace text counts as empty, and the title is then centred alone with a
        /// 10-unit margin. Otherwise the title sits at the bottom of its half, the subtitle at the
        /// top of the other half, and the margin is 7. The stack is cleared and refilled on each
        /// call, so repeated calls never add duplicate labels.
        /// </summary>
        public void SetSecondaryLabelText(string text)
        {
            var isEmpty = string.IsNullOrWhiteSpace(text);
            _primaryLabel.VerticalOptions = isEmpty ? LayoutOptions.CenterAndExpand : LayoutOptions.EndAndExpand;
            _secondaryLabel.VerticalOptions = isEmpty ? LayoutOptions.CenterAndExpand : LayoutOptions.StartAndExpand;
            _secondaryLabel.Text = isEmpty ? "" : text;
            _stackLayout.Margin = new Thickness(isEmpty ? 10 : 7, 0, 0, 0);
            _stackLayout.Children.Clear();
            _stackLayout.Children.Add(_primaryLabel);
            if (!isEmpty) _stackLayout.Children.Add(_secondaryLabel);
        }
    }
}
