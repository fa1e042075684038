/*
 * Subclasses SearchBar with no added members, so it behaves exactly like SearchBar.
 */
using Xamarin.Forms;

namespace BelbeNia
{
    public class CustomSearchBar:SearchBar
    {
    }
}
