/*
 * Shows all user accounts returned by App.reservationsProxy.GetAllUsers and filters them by email
 * as the search text changes. Fetching runs on a background task; any error is reduced to one
 * message string, and the result is then handed to the main thread. There,
 * UpdateUIAfterGettingAccounts rebuilds the UserOverviewObject rows, which are kept both in
 * accountsStackLayout and in accountObjects. The static usersReservationsPage points at the most
 * recently constructed page, and the static methods act on that instance.
 */
using Acr.UserDialogs;
using BribeLix.Models;
using ReservationsLib.Exceptions;
using ReservationsLib.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UsersReservationsPage : ContentPage
    {
        /// <summary>
        /// Set by the constructor, so it always refers to the latest page instance.
        /// </summary>
        public static UsersReservationsPage usersReservationsPage;
        /// <summary>
        /// False while a fetch is under way, and true once its result has been applied to the page.
        /// </summary>
        public static bool loaded = false;

        /// <summary>
        /// Mirrors the rows added to accountsStackLayout, so they can be filtered and later
        /// removed.
        /// </summary>
        List<UserOverviewObject> accountObjects = new List<UserOverviewObject>();
        public UsersReservationsPage()
        {
            InitializeComponent();
            usersReservationsPage = this;
        }

        void OnSearchInputChanged(object sender, TextChangedEventArgs e)
        {
            foreach (UserOverviewObject accountObject in accountObjects)
            {
                if ((searchBar.Text ?? "").ToLower() != "")
                {
                    if (accountObject.Email.ToLower().Contains(searchBar.Text.ToLower()))
                    {
                        accountObject.IsVisible = true;
                    }
                    else
                    {
                        accountObject.IsVisible = false;
                    }
                }
                else
                {
                    accountObject.IsVisible = true;
                }
            }
        }

        void OnRefreshing(object sender, EventArgs e)
        {
            if (!refreshView.IsRefreshing)
            {
                //indien dit via een andere methode was gestart moet de loading scherm al getoont zijn
                UserDialogs.Instance.ShowLoading();
            }

            // The proxy call blocks, so it runs off the UI thread.
            Task.Run(() =>
            {
                CallProxyForGetAccounts();
            });
        }

        /// <summary>
        /// Uses the static instance rather than this, so the fetch updates the page that was
        /// constructed last.
        /// </summary>
        public void OnReservationsOverviewAppeared()
        {
            Task.Run(() =>
            {
                usersReservationsPage.CallProxyForGetAccounts();
            });
        }

        void CallProxyForGetAccounts()
        {
            bool isSucceed;
            // Cleared before the call so other code sees the page as not ready until the UI update
            // sets it again.
            loaded = false;
            string exception = null;
            // Starts empty so that a failed call still passes a non-null list to the UI update.
            List<ReservationsLib.Models.Domain.User> result = new List<ReservationsLib.Models.Domain.User>();

            try
            {
                result = App.reservationsProxy.GetAllUsers();
                isSucceed = true;
            }
            catch (Exception ex)
            {
                isSucceed = false;
                // For a ReservationsAPIException the API's ErrorMessage is used; for anything
                // else, the exception's Message.
                Exception unpackedException = ReservationsAPIExceptionUtils.UnpackException(ex);
                if (unpackedException is ReservationsAPIException)
                {
                    ReservationsAPIException apiException = (ReservationsAPIException)unpackedException;
                    exception = apiException.ErrorMessage;
                }
                else
                {
                    exception = unpackedException.Message;
                }
            }


            // The UI can only be changed on the main thread, and this method runs inside Task.Run.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUIAfterGettingAccounts(result, isSucceed, exception);
            });
        }

        async void UpdateUIAfterGettingAccounts(List<ReservationsLib.Models.Domain.User> users, bool isSucceed, string exception)
        {
            if (isSucceed)
            {
                //Herladen accounts is nodig wanneer hij opnieuw geladen wordt (die verwijderd zijn of toegevoegd)
                DeleteAccountObjects();
                foreach (ReservationsLib.Models.Domain.User user in users)
                {
                    UserOverviewObject userOverviewObject = new UserOverviewObject(user);
                    accountsStackLayout.Children.Add(userOverviewObject);
                    accountObjects.Add(userOverviewObject);
                }

                // Counts only the rows just added, since DeleteAccountObjects cleared the old ones
                // first.
                if (accountObjects.Count == 0)
                {
                    errorText.Text = "There are no accounts.";
                    refreshButton.IsVisible = false;
                    errorObjects.IsVisible = true;
                }
                else
                {
                    errorObjects.IsVisible = false;
                }

                // Applies the current search text to the freshly built rows.
                OnSearchInputChanged(null, null);
            }
            else
            {
                // Only this exact message triggers a logout. The early return leaves loaded false
                // and does not stop the refresh indicator.
                if (exception == "Unable to create token, email or verification code might be invalid")
                {
                    //Dit moet geen messagebox zijn, maar uitloggen van het account
                    App.appShell.OnLogout(null, null);
                    return;
                }

                // This branch is only entered when the fetch failed.
                if (accountObjects.Count == 0)
                {
                    //Indien de inhoud al wordt getoont, dan moet dit niet een error worden (het overschrijft dan de inhoud)
                    errorText.Text = "Error: " + exception;

                    refreshButton.IsVisible = true;
                    errorObjects.IsVisible = true;
                }
                // Turned off while the alert is open and restored once it is dismissed.
                App.CloseAppAfterBackButton = false;
                //Er komt hier een messagebox omdat we niet alleen een error willen tonen op de pagina als er nog geen accounts getoond worden
                await Shell.Current.DisplayAlert("Error", exception, "OK");
                App.CloseAppAfterBackButton = true;
            }

            loaded = true;
            refreshView.IsRefreshing = false;

            // The loading dialog is hidden only after ReservationsOverviewPage has also finished
            // loading.
            if (ReservationsOverviewPage.loaded)
            {
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Removes each tracked row from the layout, then replaces the list so no old rows remain
        /// in it.
        /// </summary>
        public static void DeleteAccountObjects()
        {
            foreach (UserOverviewObject accountObject in usersReservationsPage.accountObjects)
            {
                usersReservationsPage.accountsStackLayout.Children.Remove(accountObject);
            }

            usersReservationsPage.accountObjects = new List<UserOverviewObject>();
        }

        protected override bool OnBackButtonPressed()
        {
            // An open flyout is closed first, and the back press is consumed.
            if (Shell.Current.FlyoutIsPresented)
            {
                Shell.Current.FlyoutIsPresented = false;
                return true;
            }

            if (App.CloseAppAfterBackButton)
            {
                // Returning true marks the back press as handled, so the base behaviour is
                // skipped.
                return true;
            }
            return base.OnBackButtonPressed();
        }
    }
}
