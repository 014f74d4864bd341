/*
 * Builds one row for the reservations overview. It shows the booking employee's email, which it
 * looks up through App.reservationsProxy while the row is built, plus a time label and a Cancel
 * button. Cancel is disabled for reservations dated before today in Amsterdam time. Cancelling
 * asks for confirmation, deletes on a worker thread and reports the result on the main thread to
 * ReservationsOverviewPage.UpdateUIAfterDeletingReservation. Res exposes the reservation this row
 * was built from.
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
	public class ReservationOverviewObject : StackLayout
	{
		/// <summary>
		/// Set once in the constructor to the reservation that this row shows.
		/// </summary>
		public Reservation Res
		{
			get;
			set;
		}
		public bool FullDay
		{
			get;
			set;
		}


		public ReservationOverviewObject(Reservation reservation)
		{
			this.Res = reservation;
			Orientation = StackOrientation.Horizontal;

			//Reservation stacklayout
			var reservationStackLayout = new StackLayout();

			//User label
			var userLabel = new Label();
			userLabel.SetAppThemeColor(Label.TextColorProperty, Color.Black, Color.White);

			//Time label
			var timeLabel = new Label();
			timeLabel.SetAppThemeColor(Label.TextColorProperty, Color.Black, Color.White);

			//Cancel button
			var cancelButton = new Button
			{
				Text = "Cancel",
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				HeightRequest = 40,
				Padding = new Thickness(10, 0, 10, 0),
			};

			userLabel.FontSize = 20;
			userLabel.LineBreakMode = LineBreakMode.TailTruncation;
			userLabel.FontAttributes = FontAttributes.Bold;
			userLabel.VerticalOptions = LayoutOptions.Start;
			// This proxy lookup runs synchronously inside the constructor, so building each row
			// waits on it. A colon is appended and the first character is upper-cased, so an email
			// starting with a lowercase letter shows capitalised and followed by a colon.
			var emailText = App.reservationsProxy.GetUserByID(reservation.EmployeeId).Email + ":";
			emailText = emailText[0].ToString().ToUpper() + emailText.Substring(1);
			userLabel.Text = emailText;


			timeLabel.VerticalOptions = LayoutOptions.Start;

			// Matching ignores case; a DayPart that fits none of the three branches leaves the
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

			// The current time is converted to the Europe/Amsterdam zone and cut to midnight. A
			// reservation dated yesterday gets a disabled Cancel button, while one dated today or
			// later stays cancellable.
			if (reservation.ReservationDate < TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "Europe/Amsterdam").Date)
			{
				cancelButton.IsEnabled = false;
			}
			// Zones other than unassigned desks get their name appended after " - ".
			if (reservation.Zone.ToUpper() != "UNASSIGNED DESKS")
			{
				timeLabel.Text += " - " + reservation.ZoneName;
			}


			reservationStackLayout.Children.Add(userLabel);
			reservationStackLayout.Children.Add(timeLabel);
			Children.Add(reservationStackLayout);
			Children.Add(cancelButton);


			if (FullDay)
			{
				cancelButton.Clicked += (object sender, EventArgs ea) =>
				{
					// Fields 1 and 2 of the '~'-separated full-day DayPart are parsed as the two
					// IDs to delete, so "FULLDAY~12~13" cancels 12 and 13; fewer fields or
					// non-numeric fields throw here.
					var dayPartParts = reservation.DayPart.Split('~');
					CancelReservation(Int32.Parse(dayPartParts[1]), this, Int32.Parse(dayPartParts[2]));
				};
			}
			else
			{
				cancelButton.Clicked += (object sender, EventArgs ea) =>
				{
					// Half-day rows send their own ID, and the second ID defaults to -1.
					CancelReservation(reservation.ReservationID, this);
				};
			}
		}


		/// <summary>
		/// On Yes it shows the loading indicator and moves the blocking deletion off the UI thread;
		/// on No it does nothing.
		/// </summary>
		async void CancelReservation(int reservationID1, StackLayout reservationObject, int reservationID2 = -1)
		{
			App.CloseAppAfterBackButton = false;
			var result = await Shell.Current.DisplayAlert("Confirm", "Are you sure you want to cancel the reservation?", "Yes", "No");
			App.CloseAppAfterBackButton = true;
			Debug.WriteLine("Action: " + result);
			if (result)
			{
				Acr.UserDialogs.UserDialogs.Instance.ShowLoading();
				Task.Run(() =>
				{
					CallProxyForDeletingReservations(reservationID1, this, reservationID2);
				});
			}
		}

		/// <summary>
		/// Typed to this class because the overview page's update method receives this row.
		/// </summary>
		void CallProxyForDeletingReservations(int reservationID1, ReservationOverviewObject reservationObject, int reservationID2 = -1)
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
				// Prefers the API's ErrorMessage and falls back to the exception's Message;
				// exception stays empty on success.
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

			// Marshals the outcome back to the main thread for the overview page.
			Device.BeginInvokeOnMainThread(() =>
			{
				ReservationsOverviewPage.UpdateUIAfterDeletingReservation(reservationObject, isSucceed, exception);
			});
		}
	}
}
