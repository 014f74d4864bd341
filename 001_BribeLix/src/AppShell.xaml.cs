using BribeLix.Views;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Essentials;
using Xamarin.Forms;
namespace BribeLix
{
    public partial class AppShell : Shell
    {
        public static bool isLoaded = false;
        public static AppShell appShell;
        public AppShell()
        {
            InitializeComponent();
            Routing.RegisterRoute("MyReservationsPage", typeof(MyReservationsPage));
            Routing.RegisterRoute("AccountsManagerPage", typeof(AccountsManagerPage));
            Routing.RegisterRoute("ReservationsOverviewTabManager", typeof(ReservationsOverviewTabManager));
            Routing.RegisterRoute("LoginPage", typeof(LoginPage));
            Routing.RegisterRoute("ReservationsOverviewPage", typeof(ReservationsOverviewPage));
            Routing.RegisterRoute("UsersReservationsPage", typeof(UsersReservationsPage));
            
        }

        /// <summary>
        /// Method that handles the pushing of the login page
        /// </summary>
        /// <param name="CloseFlyOut">CloseFlyOut</param>
        public async void LoadLoginPage(bool CloseFlyOut=true)
        {
            if (CloseFlyOut)
            {
                Current.FlyoutIsPresented = false;
            }
            // The flag stops a second login page being pushed when logout or navigation triggers
            // this more than once.
            if(!App.LoginPageOpened)
            {
                App.LoginPageOpened = true;
                // Hiding the admin tabs while one is shown leaves the shell without a current
                // section until it has moved to the first tab; the page can be pushed only then.
                while (Current.CurrentItem?.CurrentItem == null)
                    await Task.Delay(50);
                await Current.Navigation.PushAsync(new LoginPage(),false);
            }
        }
        /// <summary>
        /// Method that handles the logout button on the sidebar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ev"></param>
        public void OnLogout(object sender = null, EventArgs ev = null)
        {
            UserDialogs.Instance.ShowLoading();

            // Runs off the UI thread so the loading indicator stays responsive while the service
            // is called.
            Task.Run(() => CallProxyForLogout());
        }
        /// <summary>
        /// Method that triggers the proxy to log out from the reservation service
        /// </summary>
        public static void CallProxyForLogout()
        {
            bool isSucceed;
            string exception = null;
            try
            {
                App.reservationsProxy.LogOut(Preferences.Get("secretKey", null), Preferences.Get("email", null));
                // object to check if the request was done successfully 
                isSucceed = true;
            }
            catch (Exception e)
            {
                isSucceed = false;
                e = ReservationsLib.Utils.ReservationsAPIExceptionUtils.UnpackException(e);

                if (e is ReservationsLib.Exceptions.ReservationsAPIException) // get the error msg from the Reservation Exception
                {
                    ReservationsLib.Exceptions.ReservationsAPIException apiException = e as ReservationsLib.Exceptions.ReservationsAPIException;
                    exception = apiException.ErrorMessage;
                }
                else
                {
                    exception = e.Message;
                }
                // This message is treated as a successful logout, so the client still clears its
                // login details when it cannot reach the service.
                if (exception == "You are not authenticated. Make sure you have internet.")
                {
                    isSucceed = true;
                    exception = null;
                }
            }
            // The proxy call runs on a worker thread, so the UI update has to be posted back to
            // the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUIAfterLogOut(isSucceed, exception);
            });
        }
        /// <summary>
        /// Method that updates the graphics on the UI after a logout
        /// </summary>
        /// <param name="isSucceed">isSucceed</param>
        /// <param name="exception">exception</param>
        public static async void UpdateUIAfterLogOut(bool isSucceed, string exception)
        {
            // Token errors mean the server no longer knows the user or token, so the client side
            // is logged out anyway.
            if (isSucceed || exception == "Unable to create token" || exception == "Unable to create token, email or verification code might be invalid") // The server can't find the user or token so just log out on the clients side
            {
                // Remove user credentials
                ShowAdminTabs(false);
                // The order matters less than completeness: the email, logged-in flag, secret key
                // and proxy token must all be cleared before the login page appears.
                Preferences.Set("email", "");
                Preferences.Set("isLoggedIn", false);
                Preferences.Set("secretKey", "");
                try
                {
                    AccountsManagerPage.DeleteAccountObjects();
                }
                catch { }
                try
                {
                    MyReservationsPage.DeleteReservationObjects();
                }
                catch { }

                App.reservationsProxy.currentToken = "";
                
                appShell.LoadLoginPage();
            }
            else // The server didn't accept the log out
            {
                // The loading indicator is hidden only on this failure path; on success the app
                // moves on to the login page instead.
                await Current.DisplayAlert("Error", exception, "OK");
                UserDialogs.Instance.HideLoading();
            }
        }
        /// <summary>
        /// Method that shows the two admin tabs
        /// </summary>
        /// <param name="show">to show or not to show</param>
        public static void ShowAdminTabs(bool show)
        {
            // Uses the static instance, so appShell must be assigned before any logout or login
            // updates the admin tabs.
            appShell.AccountsManagerFlyoutItem.IsVisible = show;
            appShell.ReservationsOverviewFlyoutItem.IsVisible = show;
        }


        DateTime LastFlyoutHiddenUtcDateTime { get; set; }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // The time of the last close lets OnNavigating tell whether a navigation started while
            // the flyout was still animating shut.
            if (propertyName == "FlyoutIsPresented" && !FlyoutIsPresented)
                LastFlyoutHiddenUtcDateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Set only just before the delayed re-run, so that navigation passes straight through
        /// instead of being cancelled again; any other navigation clears it.
        /// </summary>
        bool WasNavigationCancelledToCloseFlyoutAndReRunAfterADelayToAvoidJitteryFlyoutCloseTransitionBug = false;
        protected override async void OnNavigating(ShellNavigatingEventArgs args)
        {
            try
            {
                // Android 
                // There's a bug/jitter in Android when the flyout is closing and a `GoToAsync` is called. 
                // For some reason there is a 300ms hide animation that doesn't happen by default in the `FlyoutIsPresented` property. 
                // This is a workaround.
                if (WasNavigationCancelledToCloseFlyoutAndReRunAfterADelayToAvoidJitteryFlyoutCloseTransitionBug == false
                    && Device.RuntimePlatform == Device.Android
                    && !args.Target.Location.ToString().Contains("LoginPage"))
                {
                    // Computed before cancelling, because the loading indicator is only wanted
                    // when the target differs from the current location.
                    bool isNewPage = args.Target.Location != args.Current.Location;
                    // if it's been more than 1 second since the flyout has been hidden do nothing
                    if ((DateTime.UtcNow - LastFlyoutHiddenUtcDateTime).TotalMilliseconds < 1000)
                    {
                        args.Cancel(); // cancel the original GoToAsync
                        FlyoutIsPresented = false; // get the hide animation started
                        OnPropertyChanged(nameof(FlyoutIsPresented));

                        // show the loading indicator when navigating to another page
                        if (isNewPage)
                        {
                            UserDialogs.Instance.ShowLoading();
                        }
                        // Slightly longer than the 300ms hide animation, so the re-run navigation
                        // starts after the flyout has finished closing.
                        await Task.Delay(330);// let the animation finish
                        WasNavigationCancelledToCloseFlyoutAndReRunAfterADelayToAvoidJitteryFlyoutCloseTransitionBug = true;
                        await base.GoToAsync(args.Target); // start a new GoToAsync after a delay
                        return;
                    }
                }

                // Reset on every navigation that is not cancelled, so only the single re-run after
                // a cancel skips the Android workaround.
                WasNavigationCancelledToCloseFlyoutAndReRunAfterADelayToAvoidJitteryFlyoutCloseTransitionBug = false;

                base.OnNavigating(args);
            }
            catch { }
        }
        /// <summary>
        /// Method that opens page
        /// </summary>
        /// <param name="user">The user</param>
        public void OpenReservationsListPage(ReservationsLib.Models.Domain.User user)
        {
            Navigation.PushAsync(new ReservationsListPage(user), true);
        }
    }
}
