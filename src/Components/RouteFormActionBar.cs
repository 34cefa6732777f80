/*
 * Header bar that shows the current route choice and lets the user pick another from a filtered,
 * sorted single-select dialog. Assigning Choices takes the first entry flagged Selected as the
 * current choice and raises SelectionChanged. Tapping the label opens the dialog, and a pick
 * updates SelectedChoice and raises the same event. The SelectedChoice setter is the only place
 * the label text is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class RouteFormActionBar : ActionBar, Interfaces.IStyleable
    {
        List<ChoiceListDialogChoice> _choices;

        ChoiceListDialogChoice _selectedChoice;

        readonly Label _selectedChoiceLabel;

        public ChoiceListDialogChoice SelectedChoice
        {
            get { return _selectedChoice; }
            set 
            { 
                _selectedChoice = value;

                var groupNameString = "";
                // A null choice or an empty group name leaves the prefix blank; group "North" with
                // text "Route 5" shows "North - Route 5".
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
                // Null when the list is null or no entry is flagged Selected, which puts the label
                // back to its prompt.
                SelectedChoice = value?.FirstOrDefault(i => i.Selected);
                // Raised on every assignment, even when the selection ends up null or unchanged.
                SelectionChanged?.Invoke(this, new EventArgs());
            }
        }

        public EventHandler SelectionChanged;

        public RouteFormActionBar()
        {
            Sections.Add(new FormHeaderSection
            {
                GridLength = GridLength.Star,
                View = new ContentView
                {
                    Content = _selectedChoiceLabel = new Label
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Margin = new Thickness(10, 10, 0, 10)
                    },
                },
                Tapped = HandleSelectedChoiceLabelTapped
            });
            Styles.RegisterStylable(this);
        }

        public void Clear()
        {
            // Goes through the Choices setter, so the label shows the prompt and SelectionChanged
            // fires.
            Choices = new List<ChoiceListDialogChoice>();
        }

        async void HandleSelectedChoiceLabelTapped(object sender, EventArgs eventArgs)
        {
            // With no subscriber, nothing would react to a pick, so the dialog is not shown at
            // all.
            if (SelectionChanged == null) { return; }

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
            // A null result, or a result with no entry flagged Selected, counts as a cancel and
            // keeps the current choice.
            if (selection == null) { return; }

            SelectedChoice = selection;
            SelectionChanged?.Invoke(this, new EventArgs());
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);

            BackgroundColor = theme.SecondaryColor;
            _selectedChoiceLabel.TextColor = theme.TextColor;
            _selectedChoiceLabel.FontSize = Styles.HeaderFontSize(typeof(Label));
        }
    }
}
