/*
 * Extends DatePicker with three bindable string properties for the picker's Done button, Cancel
 * button and title. This class only stores the values; nothing here reads them.
 */
using Xamarin.Forms;

namespace BribeLix.Models
{
	public class CustomDatePicker : DatePicker
	{
		/// <summary>
		/// Registered with no default value, so each property reads null until it is set; the
		/// wrappers below forward to GetValue and SetValue.
		/// </summary>
		public static readonly BindableProperty DoneButtonTextProperty = BindableProperty.Create(propertyName: "DoneButtonText", returnType: typeof(string), declaringType: typeof(CustomDatePicker));
		public static readonly BindableProperty CancelButtonTextProperty = BindableProperty.Create(propertyName: "CancelButtonText", returnType: typeof(string), declaringType: typeof(CustomDatePicker));
		public static readonly BindableProperty TitleTextProperty = BindableProperty.Create(propertyName: "TitleText", returnType: typeof(string), declaringType: typeof(CustomDatePicker));

		public string DoneButtonText
		{
			get { return (string)GetValue(DoneButtonTextProperty); }
			set { SetValue(DoneButtonTextProperty, value); }
		}

		public string CancelButtonText
		{
			get { return (string)GetValue(CancelButtonTextProperty); }
			set { SetValue(CancelButtonTextProperty, value); }
		}

		public string TitleText
		{
			get { return (string)GetValue(TitleTextProperty); }
			set { SetValue(TitleTextProperty, value); }
		}
	}
}
