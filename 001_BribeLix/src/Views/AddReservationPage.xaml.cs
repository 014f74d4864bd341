/*
 * Books a desk zone for a chosen date and day part. Changing the date starts a background lookup
 * of free desks, and its result is posted to the main thread, which fills deskPicker with one
 * entry per run of same-zone desks and fills Zones in the same order. Picking an entry enables the
 * reservation button, which sends the zone at the picker's index with the date and day part on a
 * background thread; the main-thread handler pops the page on success. The loading indicator is
 * hidden only at the end of those handlers, and not when a token error leads to logout. The flyout
 * is disabled while the page is shown and restored when it leaves.
 */
using Acr.UserDialogs;
using BribeLix.Views.TutorialViews;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using ReservationsLib.Exceptions;
using ReservationsLib.Models.Domain;
using ReservationsLib.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddReservationPage : ContentPage
    {
        /// <summary>
        /// Popup navigation service used to push the tutorial and map popups.
        /// </summary>
        private IPopupNavigation _popup { get; set; }
        /// <summary>
        /// Zone names in the same order as the deskPicker entries, so picker index i maps to
        /// Zones[i]; both are cleared and rebuilt on each successful lookup.
        /// </summary>
        private List<String> Zones = new List<string>();
        private int SelectedDeskIndex = 1;

        public AddReservationPage()
        {
            InitializeComponent();

            _popup = PopupNavigation.Instance;
        }

        void OnDateChanged(System.Object sender, System.EventArgs e)
        {
            UserDialogs.Instance.ShowLoading();
            // The desk list is about to be rebuilt, so booking stays off until OnDeskChanged fires
            // for a new selection.
            makeReservationButton.IsEnabled = false;
            // The proxy call runs off the UI thread; the result returns through
            // BeginInvokeOnMainThread in CallProxyForGettingFreeDesks.
            Task.Run(() =>
            {
                CallProxyForGettingFreeDesks();
            });
        }

        void MakeReservation(System.Object sender, System.EventArgs e)
        {
            UserDialogs.Instance.ShowLoading();
            Task.Run(() =>
            {
                CallProxyForMakingReservation();
            });
        }

        protected override void OnAppearing()
        {
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;
            base.OnAppearing();

            // Only the UI update handlers hide this indicator.
            UserDialogs.Instance.ShowLoading();

            // Bounds use Amsterdam's current date: if today there is 10 March, the range runs from
            // 9 March to 24 March.
            datePicker.MinimumDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "Europe/Amsterdam").Date.AddDays(-1);
            datePicker.MaximumDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "Europe/Amsterdam").Date.AddDays(14);
            // Index 2 maps to "FULLDAY" in the day part switches below.
            dayPartPicker.SelectedIndex = 2;

            SelectedDeskIndex = deskPicker.SelectedIndex;
        }

        protected override void OnDisappearing()
        {
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
            base.OnDisappearing();
        }

        /// <summary>
        /// Runs on a worker thread. Any exception is unpacked and turned into a message, taken from
        /// ErrorMessage for API exceptions and from Message otherwise, and the result is then
        /// always handed to the main thread.
        /// </summary>
        void CallProxyForGettingFreeDesks()
        {
            bool isSucceed;
            string exception = "";
            List<Desk> freeDesks = null;

            try
            {
                var date = datePicker.Date;
                string dayPart;
                // Picker indexes 0 to 2 map to the API's day part names; any other index is sent
                // as "UNEXPECTED".
                switch (dayPartPicker.SelectedIndex)
                {
                    case 0:
                        {
                            dayPart = "MORNING";
                            break;
                        }
                    case 1:
                        {
                            dayPart = "AFTERNOON";
                            break;
                        }
                    case 2:
                        {
                            dayPart = "FULLDAY";
                            break;
                        }
                    default:
                        {
                            dayPart = "UNEXPECTED";
                            break;
                        }
                }
                freeDesks = App.reservationsProxy.GetFreeDesksByDate(datePicker.Date, dayPart);
                isSucceed = true;
            }
            catch (Exception ex)
            {
                isSucceed = false;
                Exception e = ReservationsAPIExceptionUtils.UnpackException(ex);
                if (e is ReservationsAPIException)
                {
                    ReservationsAPIException apiException = e as ReservationsAPIException;
                    exception = apiException.ErrorMessage;
                }
                else
                {
                    exception = e.Message;
                }
            }

            // Controls may only be changed on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUIAfterGettingDesks(freeDesks, isSucceed, exception);
            });
        }

        async void UpdateUIAfterGettingDesks(List<Desk> freeDesks, bool isSucceed, string exception)
        {
            if (isSucceed)
            {
                //Shown tutorial once
                bool isFirstOpen = Xamarin.Essentials.Preferences.Get("FirstOpenAddReservationPage", true);
                // The flag is stored as false after the first successful lookup, so the tutorial
                // opens once for as long as that preference is kept.
                if (isFirstOpen)
                {
                    OpenTutorial();
                    Xamarin.Essentials.Preferences.Set("FirstOpenAddReservationPage", false);
                }

                makeReservationButton.IsVisible = true;
                deskPicker.Items.Clear();
                Zones.Clear();

                // Counts runs of consecutive desks that share a ZoneName. For zones A, A, B the
                // picker gets "A: 2 places" and "B: 1 places", and Zones becomes [A, B]. If a
                // zone's desks are split by another zone, that zone gets two entries.
                string preZoneName = null;
                int counter = 0;
                foreach (var desk in freeDesks)
                {
                    // The first desk opens the first run.
                    if (preZoneName == null)
                    {
                        preZoneName = desk.ZoneName;
                        Zones.Add(preZoneName);
                    }

                    if (preZoneName == desk.ZoneName)
                    {
                        counter++;
                    }
                    else
                    {
                        // The zone changed, so the finished run becomes an entry and a new run
                        // starts with this desk counted.
                        deskPicker.Items.Add(preZoneName + ": " + counter + " places");
                        preZoneName = desk.ZoneName;
                        counter = 1;
                        Zones.Add(preZoneName);
                    }

                    // At the last desk the open run has no later zone change to close it, so it is
                    // added here.
                    if (freeDesks.IndexOf(desk) == freeDesks.Count - 1)
                    {
                        deskPicker.Items.Add(preZoneName + ": " + counter + " places");
                    }
                }
            }
            else
            {
                // This exact message triggers logout, and the method returns before hiding the
                // indicator.
                if (exception == "Unable to create token, email or verification code might be invalid")
                {
                    App.appShell.OnLogout();
                    return;
                }
                // After a failed lookup the button is hidden until a lookup succeeds again.
                makeReservationButton.IsVisible = false;
                await Shell.Current.DisplayAlert("Error", exception, "OK");
            }
            UserDialogs.Instance.HideLoading();
        }

        void CallProxyForMakingReservation()
        {
            bool isSucceed;
            string exception = "";

            try
            {
                string dayPart;
                switch (dayPartPicker.SelectedIndex)
                {
                    case 0:
                        {
                            dayPart = "MORNING";
                            break;
                        }
                    case 1:
                        {
                            dayPart = "AFTERNOON";
                            break;
                        }
                    case 2:
                        {
                            dayPart = "FULLDAY";
                            break;
                        }
                    default:
                        {
                            dayPart = "UNEXPECTED";
                            break;
                        }
                }

                // Zones shares the picker's order, so the selected index picks the zone name. An
                // index outside Zones throws here and is shown as the error message.
                App.reservationsProxy.MakeReservation(Zones[deskPicker.SelectedIndex], datePicker.Date, dayPart);
                isSucceed = true;
            }
            catch (Exception ex)
            {
                isSucceed = false;
                Exception e = ReservationsAPIExceptionUtils.UnpackException(ex);
                if (e is ReservationsAPIException)
                {
                    ReservationsAPIException apiException = e as ReservationsAPIException;
                    exception = apiException.ErrorMessage;
                }
                else
                {
                    exception = e.Message;
                }
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUIAfterReservationIsMade(isSucceed, exception);
            });
        }

        async void UpdateUIAfterReservationIsMade(bool isSucceed, string exception)
        {
            if (isSucceed)
            {
                // On success the page is popped, returning to the previous page.
                await Navigation.PopAsync();
            }
            else
            {
                if (exception == "Unable to create token, email or verification code might be invalid")
                {
                    App.appShell.OnLogout();
                    return;
                }

                // This message means the reservation exists, so the page is popped and the message
                // is still shown as an alert.
                if (exception == "Could not connect to the mailserver. Reservation has been made but you will not get a confirmation email.")
                {
                    await Navigation.PopAsync();
                }
                await Shell.Current.DisplayAlert("Error", exception, "OK");
            }
            UserDialogs.Instance.HideLoading();
        }

        void OnDeskChanged(System.Object sender, System.EventArgs e)
        {
            // Booking is possible only after an entry has been chosen from the list rebuilt by the
            // last lookup.
            makeReservationButton.IsEnabled = true;
        }

        /// <summary>
        /// The default parameters let this be called directly and also used as an event handler.
        /// </summary>
        private async void OpenTutorial(System.Object sender = null, System.EventArgs e = null)
        {
            await _popup.PushAsync(new AddReservationPageTutorial(), true);
        }

        private async void OpenMap(System.Object sender = null, System.EventArgs e = null)
        {
            await _popup.PushAsync(new Map(), true);
        }

        /// <summary>
        /// A back press first closes an open flyout. If App.CloseAppAfterBackButton is set, the
        /// press is consumed; otherwise the default handling runs.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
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
