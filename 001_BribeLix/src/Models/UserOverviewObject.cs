/*
 * Builds a row showing a user's email, truncated at the end when it is too long, with a
 * Reservations button that asks AppShell.appShell to open that user's reservations list. Email is
 * exposed as a read-only property.
 */
using ReservationsLib.Exceptions;
using ReservationsLib.Models.Domain;
using ReservationsLib.Utils;
using System;
using Xamarin.Forms;

namespace BribeLix.Models
{
	public class UserOverviewObject : StackLayout
	{
		public string Email { get; }

		public UserOverviewObject(User user)
		{
			this.Email = user.Email;

			Orientation = StackOrientation.Horizontal;

			//Email label
			var emailLabel = new Label
			{
				Text = user.Email,
				FontSize = 20,
				FontAttributes = FontAttributes.Bold,
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			emailLabel.SetAppThemeColor(Label.TextColorProperty, Color.Black, Color.White);

			//Reservations button
			var reservationsButton = new Button
			{
				Text = "Reservations",
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HeightRequest = 40,
				Padding = new Thickness(10, 0, 10, 0),
			};

			Children.Add(emailLabel);
			Children.Add(reservationsButton);

			reservationsButton.Clicked += (object sender, EventArgs ea) =>
			{
				// The lambda captures the constructor's user, so the list opens for the User this
				// row was built from.
				AppShell.appShell.OpenReservationsListPage(user);
			};

		}
	}
}
