/*
 * Rounded frame that acts as a button. Tapping raises Clicked at once, then fades the content and
 * label backgrounds to the theme's secondary colour and back to its primary colour as tap
 * feedback. The label is supplied through the Label property, which also places it inside the
 * inner view that provides the padding. Colours, padding and font size are applied in
 * RefreshStyles.
 */
using System;
using System.Threading.Tasks;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class PaddingButton : Frame, IStyleable
    {
        private Label _label;
        private readonly ContentView _contentView;
        
        public EventHandler Clicked;

        public Label Label
        {
            get => _label;
            // Assigning a label swaps the inner view's content, so the new label shows straight
            // away. It picks up theme colours and font size only when RefreshStyles next runs.
            set => _contentView.Content = _label = value;
        }

        public PaddingButton()
        {
            HasShadow = false;
            CornerRadius = App.CrossUtils.GetCompatibleCornerRadius(5);
            Padding = 0;
            IsClippedToBounds = true;

            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // Clicked is raised before the animation, so handlers are not delayed by the
                    // feedback.
                    Clicked?.Invoke(this, new EventArgs());
                    
                    try
                    {
                        // Both views fade together, and both fades must finish before the fade
                        // back starts. Any exception from either fade is swallowed by the catch
                        // below, so a failed animation never reaches the tap command.
                        await Task.WhenAll(
                            _contentView.FadeBackgroundColorTo(Styles.CurrentTheme.SecondaryColor),
                            _label.FadeBackgroundColorTo(Styles.CurrentTheme.SecondaryColor)
                        );

                        await Task.WhenAll(
                            _contentView.FadeBackgroundColorTo(Styles.CurrentTheme.PrimaryColor),
                            _label.FadeBackgroundColorTo(Styles.CurrentTheme.PrimaryColor)
                        );
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }),
            });

            Content = _contentView = new ContentView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = Label
            };
            
            Styles.RegisterStylable(this);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            _contentView.BackgroundColor = theme.PrimaryColor;
            // Padding is set here rather than in the constructor, so every theme refresh reasserts
            // it.
            _contentView.Padding = 15;

            Label.BackgroundColor = theme.PrimaryColor;
            Label.TextColor = theme.TextColor;
            Label.FontSize = Styles.ButtonFontSize(typeof(Label));
        }
    }
}
