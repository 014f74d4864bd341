/*
 * Builds one account row for an admin list: the user's email, an Admin label over a switch, and a
 * Delete button. Each action first asks for confirmation on the Shell. It then runs the blocking
 * App.reservationsProxy call inside Task.Run and posts the outcome back with
 * Device.BeginInvokeOnMainThread to an UpdateUI method, which shows an error or updates the page.
 * The CanBeToggled flag is shared by the switch handler and both revert paths, so the code can
 * flip the switch back without opening another confirmation.
 */
using ReservationsLib.Exceptions;
using ReservationsLib.Models.Domain;
using ReservationsLib.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BribeLix.Models
{
	public class AccountObject : StackLayout
	{
		public string Email { get; }
		/// <summary>
		/// Kept as a field because the toggle handler, the proxy call and both revert paths read or
		/// flip it after the constructor has finished.
		/// </summary>
		Xamarin.Forms.Switch adminSwitch;
		/// <summary>
		/// Read by SetAdmin: while it is false, Toggled events raised by the code's own reverts are
		/// ignored instead of prompting again.
		/// </summary>
		bool CanBeToggled = true;

		public AccountObject(User user)
		{
			this.Email = user.Email;

			Orientation = StackOrientation.Horizontal;

			//Email label
			var emailLabel = new Label
			{
				Text = Email,
				FontAttributes = FontAttributes.Bold,
				FontSize = 20,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				LineBreakMode = LineBreakMode.TailTruncation
			};
			emailLabel.SetAppThemeColor(Label.TextColorProperty, Color.Black, Color.White);

			//Buttons stacklayout
			var buttonsStackLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};

			//Admin stacklayout
			var adminButtonsStackLayout = new StackLayout
			{
				Orientation = StackOrientation.Vertical
			};

			//AdminLabel
			var adminLabel = new Label
			{
				Text = "Admin"
			};

			//Switch
			adminSwitch = new Xamarin.Forms.Switch();

			adminButtonsStackLayout.HorizontalOptions = LayoutOptions.EndAndExpand;
			adminButtonsStackLayout.VerticalOptions = LayoutOptions.CenterAndExpand;

			// Set before the Toggled handler is attached below, so showing an existing admin's
			// state does not open a confirmation dialog.
			if (user.IsAdmin)
			{
				adminSwitch.IsToggled = true;
			}


			//Delete button
			var deleteButton = new Button
			{
				Text = "Delete",
				HeightRequest = 40,
				Padding = new Thickness(10, 0, 10, 0),
				VerticalOptions = LayoutOptions.CenterAndExpand,
			};

			buttonsStackLayout.Children.Add(deleteButton);
			buttonsStackLayout.Children.Add(adminButtonsStackLayout);

			// The row is assembled from the email label, the admin stack and the Delete button, in
			// that order.
			Children.Add(emailLabel);
			adminButtonsStackLayout.Children.Add(adminLabel);
			adminButtonsStackLayout.Children.Add(adminSwitch);
			Children.Add(adminButtonsStackLayout);
			Children.Add(deleteButton);
			deleteButton.Clicked += DeleteAccount;

			// Subscribed last, so any later flip, whether by the user or by a revert, reaches
			// SetAdmin, which then checks CanBeToggled.
			adminSwitch.Toggled += (object sender, ToggledEventArgs ea) =>
			{
				SetAdmin();
			};
		}

		private async void DeleteAccount(object sender, EventArgs e)
		{
			// The App flag is held false only while the alert is open and is restored once it is
			// answered; the same pairing wraps the other alerts in this row.
			App.CloseAppAfterBackButton = false;
			var result = await Shell.Current.DisplayAlert("Confirm", "Are you sure you want to delete " + Email + "?", "Yes", "No");
			App.CloseAppAfterBackButton = true;
			Debug.WriteLine("Action: " + result);
			if (result)
			{
				Acr.UserDialogs.UserDialogs.Instance.ShowLoading();
				// The proxy call blocks, so it runs on a worker thread; the loading indicator
				// stays up until UpdateUIAfterDeleteAccount hides it.
				Task.Run(() =>
				{
					CallProxyForDeleteAccount(Email);
				});
			}
		}

		private async void SetAdmin()
		{
			if (CanBeToggled)
			{
				App.CloseAppAfterBackButton = false;
				// Toggled fires after the switch has changed, so IsToggled already holds the
				// requested value, which prints as True or False.
				var result = await Shell.Current.DisplayAlert("Confirm", "Are you sure you want to set admin account to " + adminSwitch.IsToggled + " for " + Email + "?", "Yes", "No");
				App.CloseAppAfterBackButton = true;
				Debug.WriteLine("Action: " + result);
				if (result)
				{
					Task.Run(() =>
					{
						CallProxyForChangingAdminAccount();
					});
				} else
				{
					// On No, the switch is flipped back with the guard down, so the Toggled event
					// this raises does not ask again.
					CanBeToggled = false;
					adminSwitch.IsToggled = !adminSwitch.IsToggled;
					CanBeToggled = true;
				}
			}
		}

		void CallProxyForDeleteAccount(string email)
		{
			var isSucceed = false;
			string exception = null;

			try
			{
				App.reservationsProxy.DeleteUserByEmail(email);
				isSucceed = true;
			}
			catch (Exception unexpectedException)
			{
				isSucceed = false;
				// The API's ErrorMessage or the plain exception Message ends up in exception,
				// which is read only when isSucceed is false.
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

			// This method runs on the worker thread, so the UI update is posted to the main
			// thread.
			Device.BeginInvokeOnMainThread(() =>
			{
				UpdateUIAfterDeleteAccount(isSucceed, exception);
			});
		}
		private async void UpdateUIAfterDeleteAccount(bool isSucceed, string exception)
		{
			if (isSucceed)
			{
				// On success, this row is handed to the page's static DeleteObject.
				Views.AccountsManagerPage.DeleteObject(this);
			}
			else
			{
				App.CloseAppAfterBackButton = false;
				await Shell.Current.DisplayAlert("Error", exception, "OK");
				App.CloseAppAfterBackButton = true;
			}
			Acr.UserDialogs.UserDialogs.Instance.HideLoading();
		}

		void CallProxyForChangingAdminAccount()
		{
			var isSucceed = false;
			string exception = null;

			try
			{
				// Sends the switch's current state, which is the value the user just confirmed.
				App.reservationsProxy.SetAdmin(Email, adminSwitch.IsToggled);
				isSucceed = true;
			}
			catch (Exception unexpectedException)
			{
				isSucceed = false;
				var exceptionUnpacked = ReservationsAPIExceptionUtils.UnpackException(unexpectedException); 
				if (exceptionUnpacked is ReservationsAPIException)
				{
					var ex = exceptionUnpacked as ReservationsAPIException;
					exception = ex.ErrorMessage;
				} else
				{
					exception = exceptionUnpacked.Message;
				}
			}

			Device.BeginInvokeOnMainThread(() =>
			{
				UpdateUIAfterChangingAdminPermission(isSucceed, exception);
			});
		}

		private async void UpdateUIAfterChangingAdminPermission(bool isSucceed, string exception)
		{
			if (!isSucceed)
			{
				// On failure, the switch goes back to its state before the request; the guard
				// stays down until the alert is dismissed.
				CanBeToggled = false;
				adminSwitch.IsToggled = !adminSwitch.IsToggled;
				App.CloseAppAfterBackButton = false;
				await Shell.Current.DisplayAlert("Error", exception, "OK");
				App.CloseAppAfterBackButton = true;
			}
			CanBeToggled = true;
			// Reached on both outcomes.
			Acr.UserDialogs.UserDialogs.Instance.HideLoading();
		}
	}
}
