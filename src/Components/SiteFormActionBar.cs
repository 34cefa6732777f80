/*
 * Header bar with four sections side by side: a tappable selected-choice label that takes the
 * spare width, a stack of two caller-filled action labels, a faint vertical separator, and a
 * Refresh label. Selection works through Choices and SelectedChoice. Assigning Choices picks the
 * first entry flagged Selected and raises SelectionChanged, and tapping the label opens a
 * single-select dialog. Taps on the action stack and on the refresh label are only forwarded as
 * ActionLabelTapped and RefreshLabelTapped; the bar keeps no state for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvsaLio.Datatier;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class SiteFormActionBar : ActionBar, Interfaces.IStyleable
    {
        List<ChoiceListDialogChoice> _choices;

        ChoiceListDialogChoice _selectedChoice;

        readonly Label _selectedChoiceLabel;
        /// <summary>
        /// Public so callers set their text directly; Clear blanks both.
        /// </summary>
        public readonly Label PrimaryActionLabel;
        public readonly Label SecondaryActionLabel;
        readonly Separator _rightLabelsSeparator;

        readonly Label _refreshLabel;

        public ChoiceListDialogChoice SelectedChoice
        {
            get { return _selectedChoice; }
            set
            {
                _selectedChoice = value;

                var groupNameString = "";
                // A missing group name gives just the text; group "North" and text "Route 5" give
                // "North - Route 5".
                if (!string.IsNullOrEmpty(_selectedChoice?.GroupName))
                {
                    groupNameString += _selectedChoice.GroupName + " - ";
                }

                _selectedChoiceLabel.Text = _selectedChoice == null
                    ? "Tap to select route ..."
                    : groupNameString + _selectedChoice.Text;
            }
        }

        public List<ChoiceListDialogChoice> Choices
        {
            get { return _choices; }
            set
            {
                _choices = value;
                // Null when the list is null or no entry is flagged Selected, which leaves the
                // label on its prompt.
                SelectedChoice = value?.FirstOrDefault(i => i.Selected);
                // Fires on every assignment, including the one Clear makes.
                SelectionChanged?.Invoke(this, new EventArgs());
            }
        }

        public EventHandler SelectionChanged;
        /// <summary>
        /// Raised when the dialog closes without a pick, so callers can react to a cancel.
        /// </summary>
        public EventHandler SelectionUnchanged;
        public EventHandler ActionLabelTapped;
        public EventHandler RefreshLabelTapped;

        public SiteFormActionBar()
        {
            _selectedChoiceLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(10, 10, 0, 10)
            };
            PrimaryActionLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            SecondaryActionLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            // RefreshStyles sets its colour to the theme text colour; the 0.25 opacity keeps the
            // line faint.
            _rightLabelsSeparator = new Separator
            {
                IsVertical = true,
                Opacity = 0.25
            };
            _refreshLabel = new Label
            {
                Text = "Refresh",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Star,
                View = _selectedChoiceLabel,
                Tapped = HandleSelectedChoiceLabelTapped
            });

            // Auto width makes the column as wide as the longer action label. The primary label is
            // pushed down and the secondary up, so they meet in the middle with 2 points between
            // them.
            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Auto,
                View = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Spacing = 2,
                    Margin = new Thickness(0, 0, 5, 0),
                    Children = { PrimaryActionLabel, SecondaryActionLabel }
                },
                Tapped = HandleActionLabelTapped
            });

            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Auto,
                View = _rightLabelsSeparator
            });

            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Auto,
                View = new ContentView
                {
                    Padding = new Thickness(10, 0, 10, 0),
                    Content = _refreshLabel
                },
                Tapped = (o, e) =>
                {
                    // Raised with the bar as sender, not the tapped view.
                    RefreshLabelTapped?.Invoke(this, new EventArgs());
                }
            });

            Styles.RegisterStylable(this);
        }

        public void Clear()
        {
            Choices = new List<ChoiceListDialogChoice>();
            // Besides resetting the choices, Clear also empties both action labels.
            PrimaryActionLabel.Text = "";
            SecondaryActionLabel.Text = "";
        }

        async void HandleSelectedChoiceLabelTapped(object sender, EventArgs eventArgs)
        {
            // There is no subscriber check here, so the dialog opens even when nobody listens to
            // SelectionChanged.
            var choices = Choices;
            var options = new ChoiceListDialogShowOptions
            {
                AcceptText = null,
                CancelText = "Cancel",
                IsMultiSelect = false,
                IsSorted = true,
                ShowFilter = true,
                TitleText = "Select Route",
                AutoFocusFilter = await App.CrossStorage.Secure.GetObject("Preferences.AutoFocusRouteFilter", () => false)
            };

            var results = await App.DisplayChoiceListDialog(choices, options);
            var selection = results?.FirstOrDefault(i => i.Selected);
            // A cancel, a null result, or no entry flagged Selected all end up here and keep the
            // current choice.
            if (selection == null)
            {
                SelectionUnchanged?.Invoke(this, new EventArgs());
                return;
            }

            SelectedChoice = selection;
            SelectionChanged?.Invoke(this, new EventArgs());
        }

        void HandleActionLabelTapped(object sender, EventArgs eventArgs)
        {
            ActionLabelTapped?.Invoke(this, new EventArgs());
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);

            BackgroundColor = theme.SecondaryColor;
            _selectedChoiceLabel.TextColor = theme.TextColor;
            PrimaryActionLabel.TextColor = theme.TextColor;
            SecondaryActionLabel.TextColor = theme.TextColor;
            _refreshLabel.TextColor = theme.TextColor;

            _selectedChoiceLabel.FontSize = Styles.HeaderFontSize(typeof(Label));
            PrimaryActionLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            SecondaryActionLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
            _refreshLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            // The separator is a BoxView, so its background colour is the colour of the line.
            _rightLabelsSeparator.BackgroundColor = theme.TextColor;
        }
    }
}
