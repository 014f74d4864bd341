/*
 * Shows the signed-in user's upcoming reservations as rows in a stack layout. Each load runs the
 * blocking proxy call on a background task and passes the result to the main thread, where
 * UpdateUIAfterLoadingReservations rebuilds the rows and reads the "admin" claim from the current
 * token to toggle admin tabs. The static reservationsPage field lets static callers reach the most
 * recently constructed page. A failure whose message equals the token error logs the user out; any
 * other failure shows an alert with App.CloseAppAfterBackButton set to false while it is open.
 */
using Acr.UserDialogs;
using ReservationsLib.Exceptions;
using ReservationsLib.Models.Domain;
using ReservationsLib.Utils;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyReservationsPage : ContentPage
    {
        /// <summary>
        /// Assigned in the constructor. The static methods dereference it, so a page must have been
        /// constructed before they run.
        /// </summary>
        public static MyReservationsPage reservationsPage;
        /// <summary>
        /// Holds exactly the rows added to reservationsStackLayout, so DeleteReservationObjects can
        /// remove them and UpdateUIAfterDeletingReservation can count the visible ones.
        /// </summary>
        private List<Models.ReservationObject> reservationObjects = new List<Models.ReservationObject>();
        private IPopupNavigation _popup { get; set; }

        public MyReservationsPage()
        {
            InitializeComponent();

            _popup = PopupNavigation.Instance;

            reservationsPage = this;            
        }

        /// <summary>
        /// Runs on a thread-pool task started by OnAppearing, OnRefreshClicked or OnRefreshing, so
        /// it touches no controls itself.
        /// </summary>
        private void CallProxyForGettingReservationsFromUser()
        {
            bool isSucceed;
            List<Reservation> reservations = null;


            string exception = "";

            try
            {
                reservations = App.reservationsProxy.GetReservationsByUser(Preferences.Get("email", ""));

                isSucceed = true;


            }
            catch (Exception e)
            {
                isSucceed = false;

                // A ReservationsAPIException contributes its ErrorMessage and any other exception
                // its Message. That text is both shown to the user and compared against the token
                // error string.
                Exception unpackedException = ReservationsAPIExceptionUtils.UnpackException(e);

                if (unpackedException is ReservationsAPIException)
                {
                    ReservationsAPIException ex = unpackedException as ReservationsAPIException;

                    exception = ex.ErrorMessage;
                }
                else
                {
                    exception = unpackedException.Message;
                }
            }

            // Controls may only be changed on the main thread, so the results are marshalled
            // there.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUIAfterLoadingReservations(reservations, isSucceed, exception);
            });
        }

        /// <summary>
        /// A deleted row is hidden rather than removed, so the list still contains it and only
        /// visible rows are counted. For example, with three rows of which two are already hidden,
        /// hiding the third gives a count of 0, and the empty message appears.
        /// </summary>
        public static async void UpdateUIAfterDeletingReservation(StackLayout reservationObject, bool isSucceed, string exception)
        {
            if (isSucceed)
            {
                reservationObject.IsVisible = false;

                int count = 0;

                foreach (Models.ReservationObject r in reservationsPage.reservationObjects)
                {
                    if(r.IsVisible)
                    {
                        count += 1;
                    }
                }

                if(count == 0)
                {
                    reservationsPage.errorText.Text = "You have no reservations.";
                    reservationsPage.errorObjects.IsVisible = true;
                }


            }
            else
            {
                // The exact text means no token could be created for the stored credentials, so
                // the user is logged out.
                if(exception == "Unable to create token, email or verification code might be invalid")
                {
                    App.appShell.OnLogout(null, null);

                    return;
                }

                // While the alert is open, a back press falls through to base handling instead of
                // being consumed by OnBackButtonPressed.
                App.CloseAppAfterBackButton = false;

                await Shell.Current.DisplayAlert("Error", exception, "OK");

                App.CloseAppAfterBackButton = true;
            }

            UserDialogs.Instance.HideLoading();
        }

        private async void UpdateUIAfterLoadingReservations(List<Reservation> reservations, bool isSucceed, string exception)
        {
            if (isSucceed)
            {
                // The preference defaults to true when unset, so the tutorial opens only after the
                // first successful load.
                if (Preferences.Get("FirstOpenReservationsPage", true))
                {
                    OpenTutorial();

                    Preferences.Set("FirstOpenReservationsPage", false);
                }

                // Clears the previous rows first so that a reload doesn't duplicate them.
                DeleteReservationObjects();

                List<Reservation> reservationsToRemove = new List<Reservation>();

                foreach (Reservation reservation in reservations)
                {
                    // Compares against midnight of today's date in Amsterdam time. A reservation
                    // dated yesterday is dropped, while one later today is kept. Removal happens
                    // in the second loop because changing a list inside its own foreach throws.
                    if(reservation.ReservationDate < TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "Europe/Amsterdam").Date)
                    {
                        reservationsToRemove.Add(reservation);
                    }
                }

                foreach (Reservation reservation in reservationsToRemove)
                {
                    reservations.Remove(reservation);
                }

                // The count check and the rows below use the converted list, not the filtered one.
                reservations = ConvertFulldayReservationsUtils.ConvertReservations(reservations);



                foreach (Reservation reservation in reservations)
                {
                    Models.ReservationObject reservationObject = new Models.ReservationObject(reservation);

                    reservationsStackLayout.Children.Add(reservationObject);

                    reservationObjects.Add(reservationObject);
                }

                // The load succeeded, so the retry button stays hidden and only the message shows.
                if (reservations.Count == 0)
                {
                    errorText.Text = "You have no reservations.";
                    refreshButton.IsVisible = false;
                    errorObjects.IsVisible = true;
                }
                else
                {
                    errorObjects.IsVisible = false;
                }

                // The token is only read, not validated, to get its "admin" claim.
                string token = App.reservationsProxy.currentToken;

                var handler = new JwtSecurityTokenHandler();
                var jsonToken = handler.ReadToken(token);
                var jwtToken = jsonToken as JwtSecurityToken;

                string admin = jwtToken.Claims.First(c => c.Type == "admin").Value;

                bool isAdmin;

                // Only the exact value "1" grants the admin tabs.
                if (admin == "1")
                {
                    isAdmin = true;
                }
                else
                {
                    isAdmin = false;
                }

                AppShell.ShowAdminTabs(isAdmin);
            }
            else
            {
                if (exception == "Unable to create token, email or verification code might be invalid")
                {
                    App.appShell.OnLogout(null, null);

                    return;
                }

                // A failed refresh keeps any rows already shown, and the error placeholder appears
                // only when nothing is displayed.
                if(reservationObjects.Count == 0)
                {
                    errorText.Text = "Could not load reservations.";
                    refreshButton.IsVisible = true;
                    errorObjects.IsVisible = true;
                }

                App.CloseAppAfterBackButton = false;

                await Shell.Current.DisplayAlert("Error", exception, "OK");

                App.CloseAppAfterBackButton = true;
            }

            // Stops the pull-to-refresh spinner and closes the loading dialog opened by
            // OnAppearing or OnRefreshClicked.
            refreshView.IsRefreshing = false;

            UserDialogs.Instance.HideLoading();
        }

        protected override void OnAppearing()
        {
            // Copies the stored credentials into the proxy before any load, so each request uses
            // the current values.
            App.reservationsProxy.verificationEmail = Preferences.Get("email", "");
            App.reservationsProxy.secretKey = Preferences.Get("secretKey", "");

            base.OnAppearing();

            // Without the login flag the page redirects to login and skips loading.
            if (!Preferences.Get("isLoggedIn", false))
            {
                AppShell.appShell.LoadLoginPage(false);

                return;
            }

            UserDialogs.Instance.ShowLoading();

            Task.Run(() =>
            {
                CallProxyForGettingReservationsFromUser();
            });

            // While this page is visible, back presses are consumed, and OnDisappearing resets the
            // flag.
            App.CloseAppAfterBackButton = true;
        }

        protected override void OnDisappearing()
        {
            App.CloseAppAfterBackButton = false;

            base.OnDisappearing();
        }

        private void OnAddReservationButtonClicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new AddReservationPage());
        }

        private void OnRefreshClicked(object sender, EventArgs e)
        {
            refreshButton.IsVisible = false;
            errorObjects.IsVisible = false;

            UserDialogs.Instance.ShowLoading();

            Task.Run(() =>
            {
                CallProxyForGettingReservationsFromUser();
            });
        }

        /// <summary>
        /// Pull-to-refresh shows no loading dialog because refreshView has its own indicator, which
        /// UpdateUIAfterLoadingReservations turns off.
        /// </summary>
        private void OnRefreshing(object sender, EventArgs e)
        {
            refreshButton.IsVisible = false;
            errorObjects.IsVisible = false;

            Task.Run(() =>
            {
                CallProxyForGettingReservationsFromUser();
            });
        }

        /// <summary>
        /// Each row is removed from the layout, and then the list is replaced with a new empty one.
        /// </summary>
        public static void DeleteReservationObjects()
        {
            foreach(StackLayout obj in reservationsPage.reservationObjects)
            {
                reservationsPage.reservationsStackLayout.Children.Remove(obj);
            }

            reservationsPage.reservationObjects = new List<Models.ReservationObject>();
        }

        /// <summary>
        /// The defaulted parameters let this be called directly or wired up as an event handler.
        /// </summary>
        private async void OpenTutorial(object sender = null, EventArgs e = null)
        {
            await _popup.PushAsync(new TutorialViews.MyReservationsPageTutorial(), true);
        }

        /// <summary>
        /// An open flyout is closed first. Otherwise the press is consumed while
        /// CloseAppAfterBackButton is true, and default handling applies only when it is false.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (Shell.Current.FlyoutIsPresented)
            {
                Shell.Current.FlyoutIsPresented = false;

                return true;
            }
            else
            {
                if (App.CloseAppAfterBackButton)
                {
                    return true;
                }

                return base.OnBackButtonPressed();
            }
        }
    }
}
