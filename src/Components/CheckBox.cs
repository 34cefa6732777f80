/*
 * A tappable themed box: a frame around a padded label showing one glyph, whose opacity shows the
 * toggled state (1 when on, 0 when off). Taps on the box, or on any view passed to AddToggler,
 * flip IsToggled. The box is drawn at half opacity while disabled.
 */
using System.ComponentModel;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class CheckBox : Frame, IStyleable
    {
        /// <summary>
        /// Bindable, with false as the default value and OneWay as the default binding mode.
        /// </summary>
        public static readonly BindableProperty IsToggledProperty =
            BindableProperty.Create("IsToggled", typeof(bool), typeof(CheckBox), false, BindingMode.OneWay,
                propertyChanged: (bindable, oldValue, newValue) => ((CheckBox) bindable)._label.Opacity = (bool) newValue ? 1 : 0);

        public bool IsToggled
        {
            get => (bool) GetValue(IsToggledProperty);
            set
            {
                SetValue(IsToggledProperty, value);
                _label.Opacity = value ? 1 : 0;
            }
        }

        private readonly Label _label;
        private ContentView _contentView;

        public CheckBox()
        {
            HasShadow = false;
            CornerRadius = App.CrossUtils.GetCompatibleCornerRadius(1);
            Padding = 0;
            IsClippedToBounds = true;

            HorizontalOptions = LayoutOptions.Start;
            VerticalOptions = LayoutOptions.Start;

            _label = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Text = "\uf00c"
            };
            // Uses the same per-platform font reference as the header's icon sections; other
            // platforms keep the default font.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    _label.FontFamily = "fontawesome";
                    break;
                case Device.Android:
                    _label.FontFamily = "fontawesome.ttf#fontawesome";
                    break;
            }

            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(Toggle)
            });
            Content = _contentView = new ContentView
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Content = _label,
                Padding = 5
            };
            // Runs the setter once so the glyph starts hidden, because the setter is what drives
            // its opacity.
            IsToggled = false;

            PropertyChanged += HandlePropertyChanged;
            Styles.RegisterStylable(this);
        }

        void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsEnabled changes matter here: an enabled box shows at full opacity and a
            // disabled one at 0.5.
            if (e.PropertyName == IsEnabledProperty.PropertyName)
            {
                Opacity = (IsEnabled ? 1 : .5);
            }
        }

        /// <summary>
        /// Lets another view, such as a caption next to the box, toggle it. The IsEnabled check is
        /// needed because that view's own enabled state says nothing about the box's.
        /// </summary>
        public void AddToggler(View view)
        {
            view.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (IsEnabled == false)
                        return;
                    IsToggled = !IsToggled;
                })
            });
        }

        /// <summary>
        /// The box and the glyph share the primary color as background, so an untoggled box is a
        /// plain area of that color.
        /// </summary>
        public void RefreshStyles(Styles.Theme theme)
        {
            _contentView.BackgroundColor = theme.PrimaryColor;
            _label.BackgroundColor = theme.PrimaryColor;
            _label.TextColor = theme.TextColor;
            _label.FontSize = Styles.HeaderFontSize(typeof(Label));
        }

        void Toggle() {
            IsToggled = !IsToggled;
        }
    }
}
