/*
 * Lists every user returned by the reservations proxy as an AccountObject row in a stack layout,
 * and filters those rows by email. Each time the page appears, or the refresh view is pulled, the
 * proxy call runs on a worker thread. Its outcome (the users, a success flag and an error text) is
 * passed back to the main thread, which rebuilds the rows or shows the error. The static
 * accountManagerPage reference lets other code clear all rows or remove a single one. While the
 * page is visible, App.CloseAppAfterBackButton stays set so that back presses are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Acr.UserDialogs;
using BribeLix.Models;
using BribeLix.Views.TutorialViews;
using Rg.Plugins.Popup.Contracts;
using ReservationsLib.Exceptions;
using ReservationsLib.Models.Domain;
using ReservationsLib.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountsManagerPage : ContentPage
    {
        private List<AccountObject> accountObjects = new List<AccountObject>();
        /// <summary>
        /// Set by the constructor to the latest page instance; the static DeleteAccountObjects and
        /// DeleteObject act on that instance.
        /// </summary>
        public static AccountsManagerPage accountManagerPage;
            
        private IPopupNavigation _popup { get; set; }

        public AccountsManagerPage()
        {
            InitializeComponent();
            _popup = Rg.Plugins.Popup.Services.PopupNavigation.Instance;
            accountManagerPage = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            App.CloseAppAfterBackButton = true;
            // UpdateUIAfterGettingUsers hides this overlay at its end, which the logout branch
            // returns before reaching.
            UserDialogs.Instance.ShowLoading();

            Task.Run(() => CallProxyForGettingUsers());
        }

        protected override void OnDisappearing()
        {
            App.CloseAppAfterBackButton = false;
            base.OnDisappearing();
        }

        private void CallProxyForGettingUsers()
        {
            // Failures are not rethrown but carried as a flag and a message, so all UI handling
            // happens later on the main thread.
            bool isSucceed;
            string exception = null;
            List<User> result = new List<User>();
            try
            {
                result = App.reservationsProxy.GetAllUsers();
                isSucceed = true;
            }
            catch (Exception e)
            {
                isSucceed = false;
                // API errors supply their server ErrorMessage; any other unpacked exception
                // supplies its Message.
                Exception unpackedException = ReservationsAPIExceptionUtils.UnpackException(e);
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

            // Layout children and labels may only be changed on the main thread, so the update is
            // marshalled there.
            Device.BeginInvokeOnMainThread(() => UpdateUIAfterGettingUsers(result, isSucceed, exception));
        }
        private async void UpdateUIAfterGettingUsers(List<User> users, bool isSucceed, string exception)
        {
            if(isSucceed)
            {
                // The preference defaults to true, so the tutorial opens on the first successful
                // load only and is then switched off for good.
                if (Preferences.Get("FirstOpenAccountsManagerPage", true))
                {
                    OpenTutorial();
                    Preferences.Set("FirstOpenAccountsManagerPage", false);
                }

                // Old rows are removed before the new ones are added, so a refresh does not
                // duplicate accounts.
                DeleteAccountObjects();
                foreach (User user in users)
                {
                    AccountObject accountObject = new AccountObject(user);
                    accountsStackLayout.Children.Add(accountObject);
                    accountObjects.Add(accountObject);
                }
                
                if(accountObjects.Count == 0)
                {
                    errorText.Text = "There are no accounts.";
                    refreshButton.IsVisible = false;
                    errorObjects.IsVisible = true;
                }
                else
                {
                    errorObjects.IsVisible = false;
                }

                // Reapplies the current search text to the rebuilt rows; the handler ignores its
                // arguments, so nulls are fine.
                OnSearchInputChanged(null, null);
            }
            else
            {
                // This exact message logs the user out through the shell and ends the method at
                // once.
                if (exception == "Unable to create token, email or verification code might be invalid")
                {
                    App.appShell.OnLogout(null, null);
                    return;
                }

                // The error banner appears only when no earlier rows exist; otherwise the old list
                // stays and only the alert is shown.
                if(accountObjects.Count == 0)
                {
                    errorText.Text = "Error: " + exception;
                    refreshButton.IsVisible = true;
                    errorObjects.IsVisible = true;
                }

                // Cleared while the alert is open so OnBackButtonPressed falls through to the base
                // behaviour, then set again.
                App.CloseAppAfterBackButton = false;
                await Shell.Current.DisplayAlert("Error", exception, "OK");
                App.CloseAppAfterBackButton = true;
            }

            refreshView.IsRefreshing = false;
            UserDialogs.Instance.HideLoading();
        }

        private void OnSearchInputChanged(object sender, TextChangedEventArgs e)
        {
            foreach (AccountObject accountObject in accountObjects)
            {
                // A null search text counts as empty, and an empty string matches every email.
                // Both sides are lowercased, so "AB" matches "xab@y".
                string searchInput = searchBar.Text;
                if (searchInput is null)
                    searchInput = "";

                if (accountObject.Email.ToLower().Contains(searchInput.ToLower()))
                {
                    accountObject.IsVisible = true;
                }
                else
                {
                    accountObject.IsVisible = false;
                }
            }
        }

        public static void DeleteAccountObjects()
        {
            foreach (AccountObject accountObject in accountManagerPage.accountObjects)
            {
                accountManagerPage.accountsStackLayout.Children.Remove(accountObject);
            }
            // The list is replaced only after every tracked row has been removed from the layout.
            accountManagerPage.accountObjects = new List<AccountObject>();
        }

        private void OnRefreshing(object sender, EventArgs e)
        {
            // The loading overlay is not shown here; the pull spinner is stopped by
            // UpdateUIAfterGettingUsers.
            errorObjects.IsVisible = false;
            refreshButton.IsVisible = false;
            Task.Run(() => CallProxyForGettingUsers());
        }

        public static void DeleteObject(AccountObject accountObject)
        {
            // Removing the row from both the list and the layout keeps later search filtering from
            // touching it.
            accountManagerPage.accountObjects.Remove(accountObject);
            accountManagerPage.accountsStackLayout.Children.Remove(accountObject);
        }

        private async void OpenTutorial(object sender = null, EventArgs e = null)
        {
            await _popup.PushAsync(new AccountsManagerTutorial(), true);
        }

        protected override bool OnBackButtonPressed()
        {
            // An open flyout is closed first. Otherwise the press is swallowed while the flag is
            // set, and only then does default handling run.
            if (Shell.Current.FlyoutIsPresented)
            {
                Shell.Current.FlyoutIsPresented = false;
                return true;
            }

            if (App.CloseAppAfterBackButton)
            {
                return true;
            }

            return base.OnBackButtonPressed();
        }
    }
}
