/*
 * Holds one dialog choice's group, text, selection flag and attached data, and raises
 * PropertyChanged from each property setter so bound views refresh.
 */
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvsaLio.Components
{
    public class ChoiceListDialogChoice : INotifyPropertyChanged
    {
        public ChoiceListDialogChoice()
        {
            
        }
        
        public ChoiceListDialogChoice(string text)
        {
            Text = text;
        }

        public ChoiceListDialogChoice(string groupName, string text)
        {
            GroupName = groupName;
            Text = text;
        }


        /// <summary>
        /// Starts as an empty string, so a choice built without a group never reports a null group,
        /// unlike Text, which stays null from the parameterless constructor.
        /// </summary>
        private string _groupName = "";
        public string GroupName
        {
            get => _groupName;
            set
            {
                _groupName = value;
                OnPropertyChanged(nameof(GroupName));
            }
        }

        private bool _selected;
        public bool Selected
        {
            get => _selected;
            set
            {
                // Raises the event on every assignment, even when the value is unchanged.
                _selected = value;
                OnPropertyChanged(nameof(Selected));
            }
        }


        private string _text;
        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                OnPropertyChanged(nameof(Text));
            }
        }

        /// <summary>
        /// Plain fields, so assigning Data or PreviousSelected notifies no bound view.
        /// </summary>
        public object Data;
        public bool? PreviousSelected;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers, the null-conditional makes raising the event a no-op.
        /// </summary>
        void OnPropertyChanged(string propName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
}
