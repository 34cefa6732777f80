/*
 * Shows the texts of the selected choices in an entry and opens a choice dialog when that entry is
 * tapped. Items holds the choices, and their PropertyChanged events keep the entry text up to
 * date. In single-select mode, selecting one choice clears the others and raises ChoiceSelected.
 * After the dialog closes, Done or Cancel is raised depending on its result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class ChoiceList : ContentView
    {
        private string _placeholderText;
        public string PlaceholderText
        {
            get => _placeholderText;
            set
            {
                _placeholderText = value;
                // Refreshes the entry right away so a new placeholder shows when nothing is
                // selected.
                UpdateSelectedItemsEntry();
            }
        }

        public string TitleText = null;
        public string CancelText = null;
        public string DoneText = null;

        public bool ShowFilter = false;

        /// <summary>
        /// Hides the base property so the entry is enabled or disabled along with the list; setting
        /// it through a base-typed reference leaves the entry as it was.
        /// </summary>
        public new bool IsEnabled
        {
            get => base.IsEnabled;
            set
            {
                base.IsEnabled = value;
                _selectedItemsEntry.IsEnabled = value;
            }
        }

        private readonly ExtendedEntry _selectedItemsEntry;

        public EventHandler Cancel;
        public EventHandler Done;
        public EventHandler<ChoiceSelectedEventArgs> ChoiceSelected;

        public ChoiceList()
        {
            Items = new ObservableCollection<ChoiceListDialogChoice>();
            Items.CollectionChanged += HandleItemsCollectionChanged;

            var grid = new Grid();
            _selectedItemsEntry = new ExtendedEntry();
            grid.Children.Add(_selectedItemsEntry);
            // The empty StackLayout shares the entry's grid cell and is added after it, so it sits
            // on top and takes the taps. The dialog opens instead of the entry getting focus.
            grid.Children.Add(new StackLayout {
                GestureRecognizers = {
                    new TapGestureRecognizer {
                        Command = new Command(HandleSelectedItemsEntryFocused)
                    }
                }
            });
            Content = grid;
        }

        #region Items

        private void HandleItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Handlers follow membership: removed choices are unhooked and added ones are hooked,
            // and then the text is rebuilt.
            if (e.OldItems != null)
            {
                foreach (INotifyPropertyChanged item in e.OldItems)
                    item.PropertyChanged -= HandleChoicePropertyChanged;
            }
            if (e.NewItems != null)
            {
                foreach (INotifyPropertyChanged item in e.NewItems)
                    item.PropertyChanged += HandleChoicePropertyChanged;
            }
            UpdateSelectedItemsEntry();
        }

        void HandleChoicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // In multi-select mode the handler only rebuilds the text, so no other choice is cleared
            // and ChoiceSelected is not raised.
            if (IsMultiSelect)
            {
                UpdateSelectedItemsEntry();
                return;
            }
            var selectedChoice = sender as ChoiceListDialogChoice;
            if (selectedChoice == null || !selectedChoice.Selected)
            {
                UpdateSelectedItemsEntry();
                return;
            }
            // Example: with A selected, selecting B sets A.Selected to false here, after which the
            // entry reads "B" and ChoiceSelected carries B.
            foreach (var choice in Items)
            {
                if (choice != selectedChoice)
                {
                    choice.Selected = false;
                }
            }
            UpdateSelectedItemsEntry();
            ChoiceSelected?.Invoke(this, new ChoiceSelectedEventArgs {
                Choice = selectedChoice
            });
        }

        #endregion

        private void HandleSelectedItemsEntryFocused()
        {
            // The list that ShowChoices returns is not used here.
            Device.BeginInvokeOnMainThread(async () => await ShowChoices());
        }

        public ObservableCollection<ChoiceListDialogChoice> Items { get; }

        /// <summary>
        /// The first selected choice in Items order, or null when none is selected.
        /// </summary>
        public ChoiceListDialogChoice SelectedItem => Items.FirstOrDefault(item => item.Selected);

        public bool IsMultiSelect = true;
        public bool IsSorted = true;

        private IEnumerable<ChoiceListDialogChoice> SelectedItems {
            get {
                var list = new ObservableCollection<ChoiceListDialogChoice>();
                foreach (var item in Items)
                {
                    if (item.Selected)
                    {
                        list.Add(item);
                    }
                }
                return list;
            }
        }

        private async Task<List<ChoiceListDialogChoice>> ShowChoices()
        {
            // Returns null without opening the dialog when the list is disabled; that is the same
            // value that leads to Cancel below.
            if (IsEnabled == false)
                return null;
            var selectedItems = await App.DisplayChoiceListDialog(Items.ToList(), new ChoiceListDialogShowOptions(TitleText, CancelText, DoneText) {
                IsMultiSelect = IsMultiSelect,
                IsSorted = IsSorted,
                ShowFilter = ShowFilter
            });
            if (selectedItems == null)
                Cancel?.Invoke(this, new EventArgs());
            else
                Done?.Invoke(this, new EventArgs());
            return selectedItems;
        }

        private void UpdateSelectedItemsEntry()
        {
            var selected = SelectedItems.Select(item => item.Text).ToList();
            // Example: selected texts "Red" and "Blue" give "Red, Blue". With nothing selected the
            // placeholder shows, or an empty string when no placeholder is set.
            _selectedItemsEntry.Text = (selected.Count > 0) ? string.Join(", ", selected) : (_placeholderText ?? "");
        }

        public class ChoiceSelectedEventArgs : EventArgs
        {
            public ChoiceListDialogChoice Choice;
        }
    }
}
