/*
 * Subclasses SearchBar and adds no members; it behaves as a plain SearchBar.
 */
using Xamarin.Forms;

namespace BribeLix.Models
{
	public class CustomSearchBar : SearchBar
	{
	}
}
