/*
 * Shows a two-step account-management tutorial popup. The first Next click swaps in the details
 * image and text and relabels the button Close. The second click pops the popup through
 * Rg.Plugins.Popup navigation.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views.TutorialViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountsManagerTutorial
    {
        /// <summary>
        /// Counts Next clicks from 1: step 1 changes the content, step 2 closes, and any value
        /// above 2 makes clicks do nothing.
        /// </summary>
        private int TutorialStep = 1;

        public AccountsManagerTutorial()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so Next is the only way out of the
        /// popup.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Returning false keeps the popup open when its background is tapped.
        /// </summary>
        protected override bool OnBackgroundClicked()
        {
            return false;
        }

        private async void NextClicked(object sender, EventArgs e)
        {
            if (TutorialStep == 1)
            {
                Image.Source = "AccountsManagerDetailsTutorial.png";
                Text.Text = "You can search for accounts by using the search bar (2)."
                + " Number 1 on the image is the email of an account. You can give or remove admin permissions by changing "
                + "the switch named 'Admin' (3). If you click 'Delete' (4), all information from that account will be removed "
                + "from the database.";

                NextButton.Text = "Close";
            }
            else if(TutorialStep == 2)
            {
                // The step moves past 2 first, so a second click before the pop completes does
                // nothing.
                TutorialStep++;
                await PopupNavigation.Instance.PopAsync();
                return;
            }
            TutorialStep++;
        }
    }
}
