/*
 * Shows a dialog with a filterable, optionally grouped and sorted list of choices that the user
 * picks one or several of, and returns the picked choices. Show resets the list, records each
 * choice's starting state and fills the observable collection. Every change to that collection or
 * to a choice's Selected flag runs UpdateListView, which re-sorts, filters and groups the list and
 * resizes it. In single-select mode, selecting one choice deselects the others, and a tap closes
 * the dialog with a positive result. Cancel and negative results put every choice back to the
 * state it had when Show was called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    /// <summary>
    /// Set _showOptions through Show before any list is built, because the item template, the tap
    /// handler and UpdateListView all read it.
    /// </summary>
    public class ChoiceListDialog : Dialog
    {
        ChoiceListDialogShowOptions _showOptions;
        readonly ListView _choicesListView;
        readonly ExtendedEntry _filterEntry;
        readonly StackLayout _content;
        /// <summary>
        /// Every choice in this collection has HandleChoicePropertyChanged hooked to it, and
        /// ClearChoices and HandleChoicesChanged unhook it again.
        /// </summary>
        ObservableCollection<ChoiceListDialogChoice> _choices = new ObservableCollection<ChoiceListDialogChoice>();
        /// <summary>
        /// UpdateListView stores this and _filteredCount so that UpdateListViewHeight can size the
        /// list without rebuilding the groups.
        /// </summary>
        int _groupCount = 0;
        int _filteredCount = 0;
        /// <summary>
        /// Keeps every cell the template has built, so that Show can switch their toggles on or off
        /// when the mode changes, since recycled cells keep the mode they were built with.
        /// </summary>
        readonly List<ChoiceListDialogViewCell> _viewCells = new List<ChoiceListDialogViewCell>();

        public ChoiceListDialog()
        {
            _choices.CollectionChanged += HandleChoicesChanged;

            _filterEntry = new ExtendedEntry();
            _filterEntry.TextChanged += HandleFilterEntryTextChanged;

            _choicesListView = new ListView(ListViewCachingStrategy.RecycleElement) {
                Margin = 0,
                HasUnevenRows = false,
                SeparatorVisibility = SeparatorVisibility.None,
                SeparatorColor = Color.Transparent,
                RowHeight =  (Utils.IsLargeDevice()) ? 50 : 40,
                GroupDisplayBinding = new Binding("GroupName"),
                ItemTemplate = new DataTemplate(() => {
                    var cell = new ChoiceListDialogViewCell();
                    // A new cell uses the current mode, and Show updates the cells that already
                    // exist.
                    cell.ShowSwitch(_showOptions.IsMultiSelect);
                    _viewCells.Add(cell);
                    return cell;
                }),
                GroupHeaderTemplate = new DataTemplate(() => {
                    return new ChoiceListDialogHeaderViewCell();
                }),
            };
            // A tap toggles the choice in multi-select mode and selects it in single-select mode.
            // In single-select mode, setting Selected starts HandleChoicePropertyChanged, which
            // clears every other choice before the dialog returns.
            _choicesListView.ItemTapped += (sender, e) => {
                var choice = (_choicesListView.SelectedItem as ChoiceListDialogChoice);
                if(choice != null && _showOptions.IsMultiSelect)
                    choice.Selected = !choice.Selected;
                else if(choice != null && !_showOptions.IsMultiSelect)
                    choice.Selected = true;

                // Clears the list's own selection, so the chosen state lives only in each choice's
                // Selected flag.
                _choicesListView.SelectedItem = null;

                if(!_showOptions.IsMultiSelect)
                    ReturnPositiveResult();
            };
            _content = new StackLayout() {
                Spacing = 10,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { _filterEntry, _choicesListView }
            };
            Content = _content;
            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Restores the state recorded in Show, so a cancelled dialog leaves the caller's choice
        /// objects as they were.
        /// </summary>
        protected override void ReturningCanceledResult()
        {
            base.ReturningCanceledResult();

            // Reset to the original value
            foreach(var choice in _choices) {
                if(choice.PreviousSelected.HasValue)
                    choice.Selected = choice.PreviousSelected.Value;
            }
        }

        /// <summary>
        /// Does the same restore for the negative button, so only a positive result keeps the
        /// user's changes.
        /// </summary>
        protected override void ReturningNegativeResult()
        {
            base.ReturningNegativeResult();

            // Reset to the original value
            foreach(var choice in _choices) {
                if(choice.PreviousSelected.HasValue)
                    choice.Selected = choice.PreviousSelected.Value;
            }
        }

        protected override void Closed()
        {
            base.Closed();

            // Empties the collection and unhooks the choices, so they stop driving this dialog
            // after it closes.
            ClearChoices();
        }

        protected override void Closing()
        {
            base.Closing();

            _filterEntry.Unfocus();
        }

        /// <summary>
        /// The result is a new list of the selected choices in collection order, not in the sorted
        /// display order, and it is empty when nothing is selected.
        /// </summary>
        protected override object GetValue()
        {
            // Return the list of selected choices
            return _choices.Where(i => i.Selected).ToList();
        }

        void HandleFilterEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateListView();
        }

        // Clear raises a reset without the old items, so their events are unhooked here first
        void ClearChoices()
        {
            foreach(var choice in _choices)
                choice.PropertyChanged -= HandleChoicePropertyChanged;
            _choices.Clear();
        }

        /// <summary>
        /// Each Add in Show comes through here and rebuilds the whole list view.
        /// </summary>
        void HandleChoicesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Clean up old events
            if(e.OldItems != null) {
                foreach(ChoiceListDialogChoice choice in e.OldItems) {
                    choice.PropertyChanged -= HandleChoicePropertyChanged;
                }
            }
            // Register new events
            if(e.NewItems != null) {
                foreach(ChoiceListDialogChoice choice in e.NewItems) {
                    choice.PropertyChanged += HandleChoicePropertyChanged;
                }
            }
            UpdateListView();
        }

        private void HandleChoicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Ignore when in multiselect mode
            if(_showOptions.IsMultiSelect)
                return;

            // Setting the other choices to false starts this handler again, but those calls stop
            // at the Selected check, so the loop does not repeat.
            var choice = sender as ChoiceListDialogChoice; // Changed a checkbox element
            // If just selected an item, deselect the rest of them
            if(choice != null && choice.Selected) {
                foreach(var innerChoice in _choices) {
                    if(innerChoice != choice)
                        innerChoice.Selected = false;
                }
            }
        }

        /// <summary>
        /// Clears the old choices first. _showOptions is already set at that point, so the reset
        /// event's UpdateListView reads the new options.
        /// </summary>
        public Task<Result> Show(string title, string cancel, string accept, List<ChoiceListDialogChoice> choices, ChoiceListDialogShowOptions options)
        {
            _showOptions = options;

            ClearChoices();

            // First try to unselect extra items
            if(!options.IsMultiSelect) {
                // In single-select mode, only the first selected choice in the caller's order
                // stays selected. For example, with A and B selected and C not, B is cleared. This
                // runs before the choices are hooked, so the exclusivity handler does not fire.
                bool foundSelected = false;
                foreach(var choice in choices) {
                    if(choice.Selected && !foundSelected) {
                        foundSelected = true; // Found a selected item
                    } else if(foundSelected) {
                        choice.Selected = false; // But there are extra selected ones, deselect them
                    }
                }
            }

            _filterEntry.Text = "";
            _filterEntry.IsVisible = options.ShowFilter;

            // PreviousSelected is recorded after the extra selections are trimmed, so a cancel
            // restores the trimmed state, not the caller's original flags.
            foreach(var choice in choices) {
                // Store the last selected state, required for cancel/negative value
                choice.PreviousSelected = choice.Selected;
                _choices.Add(choice);
            }

            foreach(var cell in _viewCells) {
                cell.ShowSwitch(options.IsMultiSelect);
            }

            // Workaround for super laggy on iOS, initial show happens in background
            Opacity = 0;
            UpdateListView();

            // The dialog stays invisible until this timeout makes it visible again.
            Utils.SetTimeout(10, () => {
                Opacity = 1;
            });

            // Focus is requested only when the filter box is visible and auto-focus is asked for.
            if(options.ShowFilter && options.AutoFocusFilter)
                _filterEntry.Focus();

            return Show(title, cancel, accept);
        }

        /// <summary>
        /// Rebuilds the list from a copy of _choices, so sorting and filtering never change the
        /// order of the collection.
        /// </summary>
        void UpdateListView()
        {
            var choices = _choices.ToList();
            if(_showOptions.IsSorted) {
                // Groups are ordered by their names, compared ordinally. Inside a group, an empty
                // text comes before any other text, and the rest compare ordinally, so "B" comes
                // before "a".
                choices.Sort((ChoiceListDialogChoice a, ChoiceListDialogChoice b) => {
                    // Sort group first
                    if(a.GroupName != b.GroupName) {
                        // Sort groups by name
                        return String.Compare(a.GroupName, b.GroupName, StringComparison.Ordinal);
                    }

                    // Then sort within group
                    if(a.Text == "" && b.Text != "")
                        return -1;
                    if(b.Text == "" && a.Text != "")
                        return 1;

                    return String.Compare(a.Text, b.Text, StringComparison.Ordinal);
                });
            }

            // The filter is a case-insensitive substring match on Text. A null or empty filter
            // keeps every choice.
            var filterText = _filterEntry.Text?.ToLower();

            // Filter not null or empty
            var filteredChoices = String.IsNullOrEmpty(filterText) ? choices.ToList() : choices.Where(c => c.Text.ToLower().Contains(filterText)).ToList();

            // Group by groupname
            var groups = new List<ChoiceListDialogChoiceGroup>();
            // Groups are built in the order their first member appears, which, when sorting is on,
            // is the sorted group order.
            foreach(var choice in filteredChoices) {
                var group = groups.Find(g => g.GroupName == choice.GroupName);

                if(group == null) {
                    group = new ChoiceListDialogChoiceGroup(choice.GroupName);
                    groups.Add(group);
                }
                group.Add(choice);
            }
            // These counts are kept for UpdateListViewHeight, which the public method also lets
            // callers run again.
            _groupCount = groups.Count;
            _filteredCount = filteredChoices.Count;

            // When no choice passes the filter, the list is unbound and collapsed to zero height,
            // and the height calculation is skipped.
            if(groups.Count == 0) {
                _choicesListView.ItemsSource = null;
                _choicesListView.HeightRequest = 0;
                return;
            }

            // Headers appear only when there is more than one group. A single group is bound as a
            // flat list, so its name is not shown.
            _choicesListView.IsGroupingEnabled = groups.Count > 1;
            if(groups.Count > 1) { // Multiple groups， show them
                _choicesListView.ItemsSource = groups;
            } else { // Single group
                _choicesListView.ItemsSource = groups[0];
            }

            UpdateListViewHeight();
        }

        public void UpdateListViewHeight()
        {
            // Calculate the list view height
            int totalCount = _filteredCount;
            // Each group header takes a row, so it counts toward the height.
            if(_groupCount > 1)  // Add extra spacing for group headers
                totalCount += _groupCount;

            // Max items to show is large device or smaller, there is a little extra space cutoff for the accept/cancel buttons to show whitespace
            int maxCount = (Utils.IsLargeDevice()) ? 14 : 10;
            // For example, 12 filtered choices in 3 groups make 15 rows. On a small device this is
            // capped at 10, giving 40 × 10 + 5 = 405, which is then limited to 65% of the app
            // height.
            var height = _choicesListView.RowHeight * ((totalCount > maxCount) ? maxCount : totalCount) + 5;

            double maxHeight = App.Height * .65;
            _choicesListView.HeightRequest = (height < maxHeight) ? height : maxHeight;
        }

        public override void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);

            _filterEntry.Margin = new Thickness(0, 5, 0, 0);

            // Both platforms set the same theme background, and any other platform keeps the
            // defaults.
            switch(Device.RuntimePlatform) {
                case Device.Android: // Android seems to default to black
                    _content.BackgroundColor = theme.BackgroundColor;
                    _choicesListView.BackgroundColor = theme.BackgroundColor;
                    break;

                case Device.iOS: // iOS seems to default to white
                    _content.BackgroundColor = theme.BackgroundColor;
                    _choicesListView.BackgroundColor = theme.BackgroundColor;
                    break;
            }
        }
    }

    /// <summary>
    /// A bindable group of choices. The list's GroupDisplayBinding and the header cell both read
    /// GroupName.
    /// </summary>
    public class ChoiceListDialogChoiceGroup : ObservableCollection<ChoiceListDialogChoice>
    {
        public string GroupName { get; }

        public ChoiceListDialogChoiceGroup(string groupName)
        {
            GroupName = groupName;
        }
    }

    public class ChoiceListDialogHeaderViewCell : ViewCell, IStyleable
    {
        readonly Label _textLabel;

        public ChoiceListDialogHeaderViewCell()
        {
            _textLabel = new Label() {
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize((Utils.IsLargeDevice()) ? NamedSize.Large : NamedSize.Medium, typeof(Label)),
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black, // Use black? For some reason still defaults to white on iOS?
                BackgroundColor = Color.Transparent,
                TranslationY = 1 // Align with switch better
            };

            View = new Grid() {
                RowSpacing = 0,
                ColumnSpacing = 5,
                ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Star),
                RowDefinitions = ViewUtils.RowDefinitions(GridLength.Star),
                BackgroundColor = Color.Transparent,
                Children = {
                },
            }.GridAddRow(0,
                     _textLabel
                 );

            Styles.RegisterStylable(this);
            RefreshStyles(Styles.CurrentTheme);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Shows the group's name, or an empty label when the context is not a group.
            var choiceGroup = (this.BindingContext as ChoiceListDialogChoiceGroup);
            _textLabel.Text = choiceGroup?.GroupName ?? "";
        }

        /// <summary>
        /// The theme overrides the black text set in the constructor.
        /// </summary>
        public void RefreshStyles(Styles.Theme theme)
        {
            _textLabel.TextColor = theme.TextColor;
            _textLabel.BackgroundColor = theme.BackgroundColor;
            View.BackgroundColor = theme.BackgroundColor;
        }
    }

	public class ChoiceListDialogResult
    {
		public List<ChoiceListDialogChoice> Choices = new List<ChoiceListDialogChoice>();

        /// <summary>
        /// Returns the first choice, or null when the list is null or empty, for single-select
        /// callers.
        /// </summary>
        public ChoiceListDialogChoice Choice {
            get {
                return (Choices?.Count > 0) ? Choices[0] : null;
            }
        }
	}

    public class ChoiceListDialogShowOptions
    {
        public bool ShowFilter;
        public bool AutoFocusFilter;
        public string AcceptText = "Accept";
        public string CancelText = "Cancel";
        public string TitleText = "";
        /// <summary>
        /// The defaults are multi-select with sorting, and the filter is hidden.
        /// </summary>
        public bool IsMultiSelect = true; // Use checkboxes vs highlighting
        public bool IsSorted = true; // Sort the choices

        public ChoiceListDialogShowOptions() {}

        public ChoiceListDialogShowOptions(string titleText, string cancelText, string acceptText)
        {
            TitleText = titleText;
            CancelText = cancelText;
            AcceptText = acceptText;
        }
    }

    /// <summary>
    /// A row with a toggle and a label. The toggle is bound both ways to the choice's Selected
    /// flag, so flipping it has the same effect as tapping in the dialog.
    /// </summary>
    public class ChoiceListDialogViewCell : ViewCell, IStyleable
    {
        readonly Switch _selectedSwitch;
        readonly Label _textLabel;

        public ChoiceListDialogViewCell()
        {
            _selectedSwitch = new Switch();
            _textLabel = new Label() {
                FontSize = Device.GetNamedSize((Utils.IsLargeDevice()) ? NamedSize.Large : NamedSize.Medium, typeof(Label)),
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
            };
            View = new Grid() {
                RowSpacing = 0,
                ColumnSpacing = 5,
                Margin = new Thickness(0, 5),
                ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Auto, GridLength.Star),
                RowDefinitions = ViewUtils.RowDefinitions(GridLength.Star),
                Children = {
                },
            }.GridAddRow(0,
                     _selectedSwitch,
                     _textLabel
                 );

            Styles.RegisterStylable(this);
            RefreshStyles(Styles.CurrentTheme);
        }

        /// <summary>
        /// The dialog calls this from the template and from Show to match the current selection
        /// mode.
        /// </summary>
        public void ShowSwitch(bool show)
        {
            _selectedSwitch.IsVisible = show;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            var choice = (this.BindingContext as ChoiceListDialogChoice);
            // Sets the values directly before binding, so a recycled cell shows the new choice
            // right away.
            _selectedSwitch.IsToggled = choice?.Selected ?? false;
            _textLabel.Text = choice?.Text ?? "";

            // A two-way binding writes toggle changes back to Selected, which starts the dialog's
            // single-select exclusivity and keeps GetValue current.
            _selectedSwitch.SetBinding(Switch.IsToggledProperty, "Selected", BindingMode.TwoWay);
            _textLabel.SetBinding(Label.TextProperty, "Text", BindingMode.TwoWay);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            _textLabel.TextColor = theme.TextColor;
        }
    }
}
