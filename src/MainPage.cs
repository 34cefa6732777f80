/*
 * An empty page; everything it does comes from ContentPage.
 */
using Xamarin.Forms;

namespace EvsaLio
{
    public class MainPage : ContentPage
    {
    }
}
