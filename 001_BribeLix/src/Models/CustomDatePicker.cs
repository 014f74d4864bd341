using Xamarin.Forms;

namespace BribeLix.Models
{
	/// <summary>
	/// A date picker with bindable texts for its done button, cancel button and title.
	/// </summary>
	public class CustomDatePicker : DatePicker
	{
		public readonly BindableProperty DoneButtonTextproperty = BindableProperty.Create(propertyName: "DoneButtonText", returnType: typeof(string), declaringType: typeof(CustomDatePicker));
		public readonly BindableProperty CancelButtonTextproperty = BindableProperty.Create(propertyName: "CancelButtonText", returnType: typeof(string), declaringType: typeof(CustomDatePicker));
		/// <summary>
		/// Registered under the name "TitleButtonText", which is not the name of the TitleText
		/// property.
		/// </summary>
		public readonly BindableProperty TitleTextproperty = BindableProperty.Create(propertyName: "TitleButtonText", returnType: typeof(string), declaringType: typeof(CustomDatePicker));

		public string DoneButtonText
		{
			get { return (string)GetValue(DoneButtonTextproperty); }
			set { SetValue(DoneButtonTextproperty, value); }
		}

		public string CancelButtonText
		{
			get { return (string)GetValue(CancelButtonTextproperty); }
			set { SetValue(CancelButtonTextproperty, value); }
		}

		public string TitleText
		{
			get { return (string)GetValue(TitleTextproperty); }
			set { SetValue(TitleTextproperty, value); }
		}
	}
}
