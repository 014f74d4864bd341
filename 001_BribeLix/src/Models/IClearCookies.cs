/*
 * Contract with a single method, Clear, which takes and returns nothing.
 */
namespace BribeLix.Models
{
	public interface IClearCookies
    {
		void Clear();

	}
}
