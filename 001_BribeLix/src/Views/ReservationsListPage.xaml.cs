/*
 * Shows the signed-in user's reservations as a vertical list and keeps it in step with the
 * reservations service. Each appearance or pull-to-refresh runs the fetch on a background task.
 * That task catches any error, reduces it to a message and posts the outcome to the main thread.
 * There the list is rebuilt, or an error panel and an alert are shown. The constructor stores the
 * instance in a static field so that the static deletion callback can reach the page's rows and
 * error panel.
 */
using BribeLix.Models;
using ReservationsLib.Exceptions;
using ReservationsLib.Models.Domain;
using ReservationsLib.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace BribeLix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReservationsListPage : ContentPage
    {
        User user;
        /// <summary>
        /// Holds the most recently constructed page, and UpdateUIAfterDeletingReservation reads it,
        /// so a page must exist before any deletion callback runs.
        /// </summary>
        public static ReservationsListPage reservationsListPage;
        /// <summary>
        /// Tracks the rows added to reservationsStackLayout, so a reload removes only these and
        /// leaves other children alone, and so visible rows can be counted after a delete.
        /// </summary>
        List<UserReservationObject> reservationObjects = new List<UserReservationObject>();

        public ReservationsListPage(User _user)
        {
            InitializeComponent();
            reservationsListPage = this;
            user = _user;

            // With one line and width auto-fit, a long address shrinks below the 30-point size
            // instead of wrapping.
            Forms9Patch.Label emailLabel = new Forms9Patch.Label
            {
                Text = _user.Email,
                Margin = new Thickness(10, 0, 10, 0),
                FontSize = 30,
                FontAttributes = FontAttributes.Bold,
                Lines = 1,
                AutoFit = Forms9Patch.AutoFit.Width
            };

            // Index 0 puts the email above whatever the XAML already placed in the header.
            headStackLayout.Children.Insert(0, emailLabel);
        }

        private void CallProxyForGettingReservationsFromUser()
        {
            bool isSucceed;
            List<Reservation> reservations = null;
            string exception = "";

            try
            {
                reservations = App.reservationsProxy.GetReservationsByUser(user.Email);
                // Reverses the returned order in place, so the last reservation the service
                // returns is listed first.
                reservations.Reverse();
                isSucceed = true;
            }
            catch (Exception e)
            {
                isSucceed = false;
                // The exception's type is tested only after UnpackException, so the message shown
                // comes from the exception it returns.
                Exception unpackedException = ReservationsAPIExceptionUtils.UnpackException(e);

                if (unpackedException is ReservationsAPIException)
                {
                    ReservationsAPIException reservationsAPIException = unpackedException as ReservationsAPIException;
                    exception = reservationsAPIException.ErrorMessage;
                }
                else
                {
                    exception = unpackedException.Message;
                }
            }

            // Controls may only be changed on the main thread, so the result is handed over there;
            // on failure reservations stays null, and the failure branch does not read it.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUIAfterLoadingReservations(reservations, isSucceed, exception);
                return;
            });
        }

        private void OnRefreshing(object sender, EventArgs e)
        {
            // Unlike OnAppearing, no loading dialog is shown; UpdateUIAfterLoadingReservations
            // stops the refresh spinner.
            Task.Run(() =>
            {
                CallProxyForGettingReservationsFromUser();
                return;
            });
        }

        protected override void OnAppearing()
        {
            // The flyout stays disabled while this page is visible and is restored in
            // OnDisappearing.
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;
            base.OnAppearing();
            App.CloseAppAfterBackButton = false;

            Acr.UserDialogs.UserDialogs.Instance.ShowLoading();
            Task.Run(() =>
            {
                CallProxyForGettingReservationsFromUser();
                return;
            });
        }

        protected override void OnDisappearing()
        {
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
            base.OnDisappearing();
        }

        private async void UpdateUIAfterLoadingReservations(List<Reservation> reservations, bool isSucceed, string exception)
        {
            if (isSucceed)
            {
                DeleteReservationObjects();

                // Rows are built from the converted list, so both the row count and the empty
                // check follow the conversion.
                reservations = ReservationsLib.Utils.ConvertFulldayReservationsUtils.ConvertReservations(reservations);

                foreach (Reservation reservation in reservations)
                {
                    UserReservationObject ro = new UserReservationObject(reservation);

                    reservationsStackLayout.Children.Add(ro);
                    reservationObjects.Add(ro);
                }

                if (reservations.Count == 0)
                {
                    errorText.Text = "There are no reservations.";
                    // Nothing failed here, so the retry button is hidden.
                    refreshButton.IsVisible = false;
                    errorObjects.IsVisible = true;
                }
                else
                {
                    errorObjects.IsVisible = false;
                }
            }
            else
            {
                // This exact message logs the user out and returns at once, before the alert and
                // the spinner and loading cleanup below.
                if (exception == "Unable to create token, email or verification code might be invalid")
                {
                    App.appShell.OnLogout(null, null);
                    return;
                }

                // Rows from an earlier load stay on screen after a failure; the panel with a retry
                // button appears only when none are listed.
                if (reservationObjects.Count == 0)
                {
                    errorText.Text = "Could not load reservations.";
                    refreshButton.IsVisible = true;
                    errorObjects.IsVisible = true;
                }

                // The flag is cleared while the alert is open so back gets default handling, then
                // set so later presses are swallowed by OnBackButtonPressed.
                App.CloseAppAfterBackButton = false;
                await Shell.Current.DisplayAlert("Error", exception, "OK");
                App.CloseAppAfterBackButton = true;
            }

            refreshView.IsRefreshing = false;
            Acr.UserDialogs.UserDialogs.Instance.HideLoading();
        }

        private void DeleteReservationObjects()
        {
            foreach (StackLayout rs in reservationObjects)
            {
                reservationsStackLayout.Children.Remove(rs);
            }

            // A fresh list replaces the old one once its rows are off screen.
            reservationObjects = new List<UserReservationObject>();
        }

        public static async void UpdateUIAfterDeletingReservation(StackLayout reservationObject, bool isSucceed, string exception)
        {
            if (isSucceed)
            {
                // A deleted row is hidden, not removed. For example, with three rows and two
                // hidden earlier, hiding the third leaves a count of 0 and shows the empty
                // message.
                reservationObject.IsVisible = false;

                int count = 0;
                foreach(UserReservationObject ro in reservationsListPage.reservationObjects)
                {
                    if (ro.IsVisible) 
                    {
                        count++;
                    }
                }

                if(count == 0)
                {
                    reservationsListPage.errorText.Text = "You have no reservations.";
                    reservationsListPage.errorObjects.IsVisible = true;
                }
            }
            else
            {
                if (exception == "Unable to create token, email or verification code might be invalid")
                {
                    App.appShell.OnLogout(null, null);
                    return;
                }

                App.CloseAppAfterBackButton = false;
                await Shell.Current.DisplayAlert("Error", exception, "OK");
                App.CloseAppAfterBackButton = true;
            }

            Acr.UserDialogs.UserDialogs.Instance.HideLoading();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the press: an open flyout is closed first; otherwise, when
            // the flag is set, back does nothing.
            if (Shell.Current.FlyoutIsPresented)
            {
                Shell.Current.FlyoutIsPresented = false;
                return true;
            }
            else if (App.CloseAppAfterBackButton)
            {
                return true;
            }

            return base.OnBackButtonPressed();
        }
    }
}
