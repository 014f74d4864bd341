/*
 * A WebView with a bindable int ZoomInLevel that defaults to 3.
 */
using Xamarin.Forms;

namespace BribeLix.Models
{
	public class MapWebView : WebView
	{
		public static readonly BindableProperty ZoomInLevelProperty = BindableProperty.Create(propertyName: "ZoomInLevel", returnType: typeof(int), declaringType: typeof(MapWebView), defaultValue: 3, propertyChanged: OnZoomInLevelPropertyChanged);

		public int ZoomInLevel
		{
			get { return (int)GetValue(ZoomInLevelProperty); }
			set { SetValue(ZoomInLevelProperty, value); }
		}

		/// <summary>
		/// The change callback has an empty body, so setting ZoomInLevel only stores the value.
		/// </summary>
		static void OnZoomInLevelPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
		
		}
	}
}
