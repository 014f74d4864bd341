/*
 * Builds one row for a reservation: a bold date label, a time label built from the day part and
 * zone, and a Cancel button. Cancelling asks for confirmation on the Shell and deletes through
 * App.reservationsProxy on a worker thread. It then hands the row and the outcome, on the main
 * thread, to MyReservationsPage.UpdateUIAfterDeletingReservation. FullDay is set while the
 * constructor reads DayPart, and it decides which reservation IDs the Cancel click sends.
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
	public class ReservationObject : StackLayout
	{
		public bool FullDay
		{
			get;
			set;
		}

		public ReservationObject(Reservation reservation)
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
			// The format gives the weekday name followed by a zero-padded
			// day-month-four-digit-year; the next line upper-cases the first character, so a
			// weekday name that the culture writes in lowercase still starts with a capital.
			var date = reservation.ReservationDate.ToString("dddd dd-MM-yyyy");
			date = date[0].ToString().ToUpper() + date.Substring(1);
			dateLabel.Text = date;

			timeLabel.VerticalOptions = LayoutOptions.Start;

			// Comparisons ignore case by upper-casing first; a DayPart that matches none of the
			// three branches leaves the time label empty and FullDay false.
			if (reservation.DayPart.ToUpper() == "MORNING")
			{
				timeLabel.Text = "8:00-12:30";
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

			// Any zone other than unassigned desks gets its name appended, giving for example
			// "8:00-18:00 - " followed by ZoneName.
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
					// A full-day DayPart must have at least three '~'-separated fields; fields 1
					// and 2 are parsed as the two reservation IDs to delete together, so
					// "FULLDAY~12~13" cancels 12 and 13. A shorter or non-numeric value throws
					// here.
					var dayPartParts = reservation.DayPart.Split('~');
					CancelReservation(Int32.Parse(dayPartParts[1]), this, Int32.Parse(dayPartParts[2]));
				};
			} else
			{
				cancelButton.Clicked += (object sender, EventArgs ea) =>
				{
					// A half-day row passes only its own ID; reservationID2 keeps its default of
					// -1.
					CancelReservation(reservation.ReservationID, this);
				};
			}
		}

		/// <summary>
		/// Asks for confirmation; on Yes it shows the loading indicator and runs the deletion on a
		/// worker thread, and on No nothing happens.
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

		void CallProxyForDeletingReservations(int reservationID1, StackLayout reservationObject, int reservationID2 = -1)
		{
			var isSucceed = false;
			var exception = "";

			try
			{
				// Both IDs go to the proxy; for half-day rows the second one is -1.
				App.reservationsProxy.DeleteReservation(reservationID1, reservationID2);
				isSucceed = true;
			}
			catch (Exception unexpectedException)
			{
				isSucceed = false;
				// The API's ErrorMessage is preferred over the plain exception Message; on success
				// exception stays an empty string.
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

			// Runs on the worker thread, so the page update is posted to the main thread together
			// with the row, the result and the message.
			Device.BeginInvokeOnMainThread(() =>
			{
				MyReservationsPage.UpdateUIAfterDeletingReservation(reservationObject, isSucceed, exception);
			});
		}
	}
}
