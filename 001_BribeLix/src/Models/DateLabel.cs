/*
 * A Label that starts with bold text at font size 25.
 */
using Xamarin.Forms;

namespace BribeLix.Models
{
	public class DateLabel : Label
	{
		public DateLabel() : base()
		{
			this.FontAttributes = FontAttributes.Bold;
			this.FontSize = 25;
		}
	}
}
