/*
 * Builds one row of a single user's reservation list: a capitalised date label, a time label built
 * from the day part and zone, and a Cancel button. Cancel is disabled for dates before today in
 * Amsterdam time. Cancelling asks for confirmation on the Shell and deletes through
 * App.reservationsProxy on a worker thread. It then reports on the main thread to
 * ReservationsListPage.UpdateUIAfterDeletingReservation.
 */
using System;
using System.Collections.Generic;
using ReservationsLib.Models.Domain;
using ReservationsLib.Exceptions;
using ReservationsLib.Utils;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Diagnostics;
using BribeLix.Views;

namespace BribeLix.Models
{
	public class UserReservationObject : StackLayout
	{
		public bool FullDay
		{
			get;
			set;
		}

		public UserReservationObject(Reservation reservation)
		{
			Orientation = StackOrientation.Horizontal;

			//Reservation stacklayout
			var reservationStackLayout = new StackLayout();

			//Date label
			var dateLabel = new Label();
			dateLabel.SetAppThemeColor(Label.TextColorProperty, Color.Black, Color.White);

			//Time label
			var timeLabel = new Label();
			timeLabel.SetAppThemeColor(Label.TextColorProperty, Color.Black, Color.White);

			//Cancel button
			var cancelButton = new Button
			{
				Padding = new Thickness(10, 0, 10, 0),
				Text = "Cancel",
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				HeightRequest = 40
			};

			dateLabel.FontAttributes = FontAttributes.Bold;
			dateLabel.FontSize = 20;
			dateLabel.VerticalOptions = LayoutOptions.Start;
			// The weekday, day-month-year format has its first character upper-cased on the next
			// line, so a lowercase weekday name still starts with a capital.
			var date = reservation.ReservationDate.ToString("dddd dd-MM-yyyy");
			date = date[0].ToString().ToUpper() + date.Substring(1);
			dateLabel.Text = date;

			timeLabel.VerticalOptions = LayoutOptions.Start;

			// Upper-casing makes the match ignore case; a DayPart that matches nothing leaves the
			// time label empty and FullDay false.
			if (reservation.DayPart.ToUpper() == "MORNING")
			{
				timeLabel.Text = "8:00-12:00";
				FullDay = false;
			}
			else if (reservation.DayPart.ToUpper() == "AFTERNOON")
			{
				timeLabel.Text = "12:30-18:00";
				FullDay = false;
			}
			else if (reservation.DayPart.ToUpper().StartsWith("FULLDAY"))
			{
				timeLabel.Text = "8:00-18:00";
				FullDay = true;
			}

			// Today is taken in Europe/Amsterdam time, cut to midnight; a reservation dated before
			// that day cannot be cancelled, while today's can.
			if (reservation.ReservationDate < TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "Europe/Amsterdam").Date)
			{
				cancelButton.IsEnabled = false;
			}
			// Any zone other than unassigned desks gets its name appended after " - ".
			if (reservation.Zone.ToUpper() != "UNASSIGNED DESKS")
			{
				timeLabel.Text += " - " + reservation.ZoneName;
			}

			reservationStackLayout.Children.Add(dateLabel);
			reservationStackLayout.Children.Add(timeLabel);
			Children.Add(reservationStackLayout);
			Children.Add(cancelButton);


			if (FullDay)
			{
				cancelButton.Clicked += (object sender, EventArgs ea) =>
				{
					// Fields 1 and 2 of the full-day DayPart become the two IDs deleted together;
					// "FULLDAY~12~13" cancels 12 and 13, and too few or non-numeric fields throw
					// here.
					var dayPartParts = reservation.DayPart.Split('~');
					CancelReservation(Int32.Parse(dayPartParts[1]), this, Int32.Parse(dayPartParts[2]));
				};
			}
			else
			{
				cancelButton.Clicked += (object sender, EventArgs ea) =>
				{
					// Half-day rows send only their own ID, leaving the second at -1.
					CancelReservation(reservation.ReservationID, this);
				};
			}
		}

		async void CancelReservation(int reservationID1, StackLayout reservationObject, int reservationID2 = -1)
		{
			// Unlike the alerts in the other rows, this confirmation does not change
			// App.CloseAppAfterBackButton.
			bool result = await Shell.Current.DisplayAlert("Confirm", "Are you sure you want to cancel the reservation?", "Yes", "No");
			Debug.WriteLine("Action: " + result);
			if (result)
			{
				Acr.UserDialogs.UserDialogs.Instance.ShowLoading();
				// The blocking proxy call runs on a worker thread, with the loading indicator
				// shown first.
				Task.Run(() =>
				{
					CallProxyForDeletingReservations(reservationID1, this, reservationID2);
				});
			}
		}

		void CallProxyForDeletingReservations(int reservationID1, StackLayout reservationObject, int reservationID2 = -1)
		{
			var isSucceed = false;
			var exception = "";

			try
			{
				App.reservationsProxy.DeleteReservation(reservationID1, reservationID2);
				isSucceed = true;
			}
			catch (Exception unexpectedException)
			{
				isSucceed = false;
				// Prefers the API's ErrorMessage over the exception's Message; exception stays
				// empty on success.
				var exceptionUnpacked = ReservationsAPIExceptionUtils.UnpackException(unexpectedException);
				if (exceptionUnpacked is ReservationsAPIException)
				{
					var ex = exceptionUnpacked as ReservationsAPIException;
					exception = ex.ErrorMessage;
				}
				else
				{
					exception = exceptionUnpacked.Message;
				}
			}

			// Posts the outcome to the main thread, where ReservationsListPage receives the row,
			// the result and the message.
			Device.BeginInvokeOnMainThread(() =>
			{
				ReservationsListPage.UpdateUIAfterDeletingReservation(reservationObject, isSucceed, exception);
			});
		}
	}
}
