/*
 * A dialog whose content is a single entry; its text becomes Result.Value, and pressing return
 * counts as tapping the positive button.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class EntryDialog : Dialog
    {
        readonly ExtendedEntry _entry;

        public EntryDialog()
        {
            _entry = new ExtendedEntry { HorizontalOptions = LayoutOptions.FillAndExpand };
            _entry.Completed += (sender, args) => ReturnPositiveResult();
            Content = _entry;
            Styles.RegisterStylable(this);
        }

        protected override void Closing()
        {
            // Takes focus off the entry before the dialog hides it.
            _entry.Unfocus();
        }

        protected override object GetValue()
        {
            return _entry.Text;
        }

        /// <summary>
        /// Takes positive before negative, the reverse of the base Show. The entry is focused only
        /// after the dialog is visible, and a null keyboard falls back to the default.
        /// </summary>
        public Task<Result> Show(string title, string positive, string negative, string defaultValue, Keyboard keyboard)
        {
            _entry.Text = defaultValue;
            _entry.Keyboard = keyboard ?? Keyboard.Default;
            var result = Show(title, negative, positive);
            _entry.Focus();
            return result;
        }

        public override void RefreshStyles(Styles.Theme theme)
        {
            base.RefreshStyles(theme);
            _entry.TextColor = theme.TextColor;
            _entry.FontSize = Styles.ContentFontSize(typeof(Entry));
        }
    }
}
