/*
 * Walks the user through adding a reservation in a five-step popup. Each Next click advances
 * TutorialStep and replaces the picture and caption; the fourth click turns the button into Close,
 * and the fifth pops the popup. App.CloseAppAfterBackButton is set true when the popup appears and
 * is reset to false only on that closing click.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views.TutorialViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddReservationPageTutorial
    {
        /// <summary>
        /// Starts at 1: values 1 to 4 show the next screen, 5 closes, and above 5 clicks do
        /// nothing.
        /// </summary>
        private int TutorialStep = 1;

        public AddReservationPageTutorial()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Back presses are consumed here and background taps leave the popup open, so Next is the
        /// only exit.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        protected override bool OnBackgroundClicked()
        {
            return false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This is raised on every appearance, and only the step-5 branch lowers it again.
            App.CloseAppAfterBackButton = true;
        }

        private async void NextClicked(object sender, EventArgs e)
        {
            if (TutorialStep == 1)
            {
                Image.Source = "MapButtonTutorial.png";
                Text.Text = "You can see the map by clicking on the map button.";
            }
            else if (TutorialStep == 2)
            {
                Image.Source = "AddReservationPagePartsTutorial.png";
                Text.Text = "A reservation consists of a date, a daypart (you can choose from the morning from 8:00 to 12:30, the afternoon from 12:30 to 18:00, and a full day from 8:00 to 18:00) and a zone.";
            }
            else if (TutorialStep == 3)
            {
                Image.Source = "SelectDeskTutorial.png";
                Text.Text = "You can choose a zone by clicking on the zone name.";
            }
            else if (TutorialStep == 4)
            {
                Image.Source = "MakeReservationButtonTutorial.png";
                Text.Text = "When you have entered the correct date, daypart and zone, you can click on the button 'Make reservation'.";

                // Step 4 relabels the button because the following click closes the popup.
                NextButton.Text = "Close";
            }
            else if(TutorialStep == 5)
            {
                App.CloseAppAfterBackButton = false;
                // The step moves past 5 first, so a second click before the pop completes does
                // nothing.
                TutorialStep++;
                await PopupNavigation.Instance.PopAsync();
                return;
            }

            TutorialStep++;
        }
    }
}
