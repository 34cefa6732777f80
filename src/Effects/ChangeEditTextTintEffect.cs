/*
 * Declares a routing effect that Xamarin.Forms resolves to the platform effect registered under
 * the id passed to the base constructor. It also declares an attached UnderlineColor property,
 * defaulting to Color.Default, that views can carry.
 */
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;

namespace EvsaLio.Effects
{
    public class ChangeEditTextTintEffect : RoutingEffect
    {
        public static readonly BindableProperty UnderlineColorProperty =
            BindableProperty.CreateAttached("UnderlineColor", typeof(Color), typeof(ChangeEditTextTintEffect), Color.Default);

        public static Color GetUnderlineColor(BindableObject view)
        {
            return (Color)view.GetValue(UnderlineColorProperty);
        }

        public static void SetUnderlineColor(BindableObject view, Color value)
        {
            view.SetValue(UnderlineColorProperty, value);
        }

        public ChangeEditTextTintEffect() : base("EvsaLio.ChangeEditTextTintEffect")
        {
        }
    }

}
