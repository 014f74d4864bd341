using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views.TutorialViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReservationsOverviewTutorial : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Counts the page being moved to: 1 means the XAML's initial image and welcome text are
        /// showing, and each Next click advances it by one.
        /// </summary>
        int TutorialStep = 1;

        public ReservationsOverviewTutorial()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Prevents the page from closing when the back button is pressed
        /// </summary>
        /// <returns>true: prevents closing</returns>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Prevents closing the popup window when clicking on background
        /// </summary>
        protected override bool OnBackgroundClicked()
        {
            return false;
        }

        /// <summary>
        /// Changes the image and text of the tutorial window
        /// closes the tutorial on the last window
        /// </summary>
        private async void NextClicked(object sender, EventArgs e)
        {
            // The XAML sets page one, so this chain supplies pages two to four; a new page needs
            // its own branch before the closing step, and the closing step number has to move up
            // with it.
            if (TutorialStep == 1)
            {
                Image.Source = "ReservationsDateOverviewDetailsTutorial.png";
                Text.Text = "A reservation consists of a time (1), a zone (2), an email (4) and a button to cancel the reservation (5). You can export all selected reservations by clicking the 'Export reservations' button (3). You will receive an email with the selected reservations.";
            }
            else if (TutorialStep == 2)
            {
                Image.Source = "ReservationsUserOverviewTutorial.png";
                Text.Text = "By clicking on 'User Overview' you will get a overview with all the accounts. You can search for an account with the search bar. The 'Reservations' button will open a page with all the reservations of a user.";
            }
            else if (TutorialStep == 3)
            {
                Image.Source = "UserReservationsTutorial.png";
                Text.Text = "On that page you will see a detailed overview with all the reservations of the user. You can cancel a reservation by clicking the 'Cancel' button.";
                // Relabels the button for the final page; the next click hits step 4 and pops the
                // popup.
                NextButton.Text = "Close";
            }
            else if (TutorialStep == 4)
            {
                // The step moves past 4 first, so repeated clicks while the pop is in progress
                // do nothing.
                TutorialStep++;
                await PopupNavigation.Instance.PopAsync();
                return;
            }
            // Every step but 4 reaches this line.
            TutorialStep++;
        }
    }
}
