using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views.TutorialViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyReservationsPageTutorial : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Counts the page the popup is moving to: 1 means the XAML's first page is showing; each
        /// Next click advances it once, so page k shows while the value is k.
        /// </summary>
        int TutorialStep = 1;

        public MyReservationsPageTutorial()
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
            // Each branch loads the page after the current one; the XAML holds page one, so three
            // branches cover pages two to four.
            if (TutorialStep == 1)
            {
                Image.Source = "ReservationBlock.png";
                Text.Text = "A reservation consists of a date (1), a time (2), a zone (3), the type of the zone (4) and a button to cancel the reservation (5).";
            }
            else if (TutorialStep == 2)
            {
                Image.Source = "OpenAddReservationPageTutorial.png";
                Text.Text = "For making a new reservation, you have to click the add button in the right-top corner.";
            }
            else if (TutorialStep == 3)
            {
                Image.Source = "OpenMenuTutorial.png";
                Text.Text = "For opening the menu, you have to click the button in the top-left corner of the screen.";
                // The last page relabels the button, so the following click (step 4) closes
                // instead of advancing.
                NextButton.Text = "Close";
            }
            else if (TutorialStep == 4)
            {
                // The step moves past 4 first, so a second click before the pop completes does
                // nothing.
                TutorialStep++;
                await PopupNavigation.Instance.PopAsync();
                return;
            }
            // Reached by every step but 4, which returns first.
            TutorialStep++;
        }
    }
}
