/*
 * Hosts a tabbed reservations view, setting tab icons on iOS after the XAML loads. While the view
 * is shown, it sets the app-wide back-button flag so that back presses are absorbed instead of
 * navigating. On appearing, it notifies two page instances it creates as fields, and its tutorial
 * handler forwards to one of them.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReservationsOverviewTabManager : TabbedPage
    {
        public ReservationsOverviewTabManager()
        {
            InitializeComponent();
            if (Device.RuntimePlatform.Equals("iOS"))
            {
                DateTab.IconImageSource = "calendar.png";
                UserTab.IconImageSource = "accounts.png";
            }
        }

        ReservationsOverviewPage reservationsOverviewPage = new ReservationsOverviewPage();
        UsersReservationsPage usersReservationsPage = new UsersReservationsPage();
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Stays true until OnDisappearing clears it, so back presses are absorbed only while
            // this view is visible.
            App.CloseAppAfterBackButton = true;
            reservationsOverviewPage.OnReservationsPageShown();
            usersReservationsPage.OnReservationsOverviewAppeared();
        }

        protected override void OnDisappearing()
        {
            App.CloseAppAfterBackButton = false;
            base.OnDisappearing();
        }
        protected override bool OnBackButtonPressed()
        {
            // An open flyout takes priority, so the first back press only closes the menu.
            if (Shell.Current.FlyoutIsPresented) //To allow for flyout menu to close
            {
                Shell.Current.FlyoutIsPresented = false;
                return true;
            }
            if (App.CloseAppAfterBackButton)
            {
                // Returning true marks the press handled, so nothing is popped.
                return true;
            }
            return base.OnBackButtonPressed();
        }

        private void OpenTutorial(object sender, EventArgs e)
        {
            reservationsOverviewPage.OpenTutorial(null, null);
        }
    }
}
