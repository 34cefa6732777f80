/*
 * An Entry subtype that adds nothing; the entry action bar and entry dialog build their entries
 * from it.
 */
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class ExtendedEntry : Entry
    {
    }
}
