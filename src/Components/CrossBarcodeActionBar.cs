/*
 * Shows a full-width, tappable message bar whose text and colors are supplied on each call to
 * Show, with taps forwarded to the public Tapped handler. RefreshStyles re-applies the colors last
 * passed to Show after the base styling.
 */
using System;
using Xamarin.Forms;

namespace EvsaLio.Components {
  public class CrossBarcodeActionBar : ActionBar {
    private readonly Label _label;
    public    EventHandler Tapped;

    /// <summary>
    /// Transparent until Show supplies real colors.
    /// </summary>
    private Color _backgroundColor  = Color.Transparent;
    private Color _textColor        = Color.Transparent;

    public CrossBarcodeActionBar() {
      _label = new Label {
        HorizontalOptions         = LayoutOptions.FillAndExpand,
        VerticalOptions           = LayoutOptions.CenterAndExpand,
        Margin                    = new Thickness(10, 10, 0, 10)
      };
      
      Sections.Add(new FormHeaderSection {
        GridLength = GridLength.Star,
        View      = new ContentView {
          Content           = _label
        },
        Tapped    = (o, e) => {
          // Null-conditional, so a tap with no subscriber does nothing.
          Tapped?.Invoke(o, e);
        }
      });
      
      IsClippedToBounds           = true;
      
      Styles.RegisterStylable(this);
    }

    public void Show(string text, Color backgroundColor, Color textColor) {
      IsVisible           = true;
      _backgroundColor    = backgroundColor;
      _textColor          = textColor;
      Styles.RefreshStyle(this);
      _label.Text         = text;
    }

    public void Hide() {
      IsVisible           = false;
    }

    public override void RefreshStyles(Styles.Theme theme) {
      base.RefreshStyles(theme);
      BackgroundColor     = _backgroundColor;
      _label.TextColor    = _textColor;
    }
  }
}
