/*
 * Label that shows placeholder text in its own colour whenever its real Text is null or empty. The
 * new Text and TextColor members hide the base ones and store the intended values. Every setter
 * funnels into UpdateActualText, which decides what the base label actually displays.
 */
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class PlaceholderLabel : Label
    {
        public string PlaceholderText
        {
            get => _placeholderText;
            set
            {
                _placeholderText = value;
                UpdateActualText();
            }
        }

        public Color PlaceholderTextColor
        {
            get => _placeholderTextColor;
            set
            {
                _placeholderTextColor = value;
                UpdateActualText();
            }
        }

        /// <summary>
        /// Reading base.TextColor could return the placeholder colour, so this getter returns the
        /// stored intended colour instead.
        /// </summary>
        public new Color TextColor
        {
            get => _textColor;
            set
            {
                _textColor = value;
                UpdateActualText();
            }
        }

        public new string Text
        {
            get => _text;
            set
            {
                _text = value;
                UpdateActualText();
            }
        }

        private Color _placeholderTextColor;
        private Color _textColor;
        private string _placeholderText = "";
        private string _text = "";

        public PlaceholderLabel()
        {
            // Goes through the new setter, which already renders the empty text as the
            // placeholder.
            TextColor = Color.Black;
            _placeholderTextColor = Color.Default;
        }

        private void UpdateActualText()
        {
            // Example: with Text "" and placeholder "Name", the label shows "Name" in the
            // placeholder colour. Setting Text to "abc" then shows "abc" in TextColor.
            if (string.IsNullOrEmpty(_text))
            {
                base.TextColor = _placeholderTextColor;
                base.Text = _placeholderText;
            }
            else
            {
                base.TextColor = _textColor;
                base.Text = _text;
            }
        }
    }
}
