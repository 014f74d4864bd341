/*
 * Loads reservations for a chosen date range and day part from App.reservationsProxy on a worker
 * task, then rebuilds a stack of date headers and reservation views on the main thread. Each fetch
 * or export runs its proxy call off the UI thread, turns any failure into a message through
 * ReservationsAPIExceptionUtils, and posts the outcome back with Device.BeginInvokeOnMainThread.
 * The views it builds are tracked in two lists so the next load can remove them. Deletions
 * finished elsewhere are shown by hiding views through the static page reference. The static
 * loaded flag, read together with UsersReservationsPage.loaded, decides when the shared loading
 * dialog is hidden.
 */
using System;
using System.Collections.Generic;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BribeLix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReservationsOverviewPage : ContentPage
    {
        /// <summary>
        /// Set to the most recently constructed page; the static deletion callback and
        /// OnReservationsPageShown reach the pickers and lists through it rather than through this.
        /// </summary>
        public static ReservationsOverviewPage reservationsOverviewPage;
        /// <summary>
        /// False while a fetch is in progress and true once its result has been shown; read
        /// together with UsersReservationsPage.loaded to decide when the shared loading dialog can
        /// be hidden.
        /// </summary>
        public static bool loaded;

        private IPopupNavigation _popup { get; set; }

        /// <summary>
        /// Reservation views added by the last load, in display order; export reads their Res
        /// values and the deletion callback counts the visible ones.
        /// </summary>
        private List<Models.ReservationOverviewObject> reservationOverviewObjects = new List<Models.ReservationOverviewObject>();
        /// <summary>
        /// Date header labels added by the last load, kept so DeleteReservationObjects can remove
        /// them and a deletion can hide a header whose date has no visible reservation left.
        /// </summary>
        private List<Label> reservationDateLabels = new List<Label>();

        public ReservationsOverviewPage()
        {
                InitializeComponent();
                _popup = PopupNavigation.Instance;
                // Publishes this instance for the static members; a newer page replaces it.
                reservationsOverviewPage = this;
        }

        /// <summary>
        /// When the day-part picker already sits at index 2, a fetch starts on a worker task;
        /// otherwise this only moves the picker to index 2 and starts no fetch itself.
        /// </summary>
        public void OnReservationsPageShown()
        {
                // The end date may not precede the start date; the bound is set before any fetch
                // reads both pickers.
                reservationsOverviewPage.endDatePicker.MinimumDate = reservationsOverviewPage.datePicker.Date;

                if (reservationsOverviewPage.dayPartPicker.SelectedIndex == 2)
                {
                        new System.Threading.Tasks.Task(() =>
                        {
                                reservationsOverviewPage.CallProxyForGetReservations();
                        }).Start();
                }
                else
                {
                        reservationsOverviewPage.dayPartPicker.SelectedIndex = 2;
                }
        }

        /// <summary>
        /// Reloads reservations for the current picker values on a worker task, after the same
        /// end-date bound is applied.
        /// </summary>
        void OnRefreshing(object sender, EventArgs e)
        {
                reservationsOverviewPage.endDatePicker.MinimumDate = reservationsOverviewPage.datePicker.Date;

                // A pull gesture already shows the refresh indicator, so the loading dialog is
                // shown only when the refresh was started some other way.
                if (!refreshView.IsRefreshing)
                {
            		Acr.UserDialogs.UserDialogs.Instance.ShowLoading(null);
                }

                new System.Threading.Tasks.Task(() =>
                {
                        CallProxyForGetReservations();
                }).Start();
        }

        void OnExport(object sender, EventArgs e)
        {
                Acr.UserDialogs.UserDialogs.Instance.ShowLoading(null);
                new System.Threading.Tasks.Task(() =>
                {
                        CallProxyForExport();
                }).Start();
        }

        /// <summary>
        /// Runs on a worker task: collects the Res of every object in reservationOverviewObjects,
        /// asks the proxy to export them for the picked range, then reports success or failure on
        /// the main thread.
        /// </summary>
        void CallProxyForExport()
        {
                string exception = null;

                try
                {
                        List<ReservationsLib.Models.Domain.Reservation> reservations = new List<ReservationsLib.Models.Domain.Reservation>();

                        foreach (var resObj in reservationOverviewObjects)
                        {
                                reservations.Add(resObj.Res);
                        }

                        // A single-day range is sent with a null end date; otherwise both ends are
                        // formatted as two-digit day, full month name and four-digit year.
                        if (endDatePicker.Date == datePicker.Date)
                        {
                                App.reservationsProxy.ExportReservations(datePicker.Date.ToString("dd MMMM yyyy"), reservations, null);
                        }
                        else
                        {
                                App.reservationsProxy.ExportReservations(datePicker.Date.ToString("dd MMMM yyyy"), reservations, endDatePicker.Date.ToString("dd MMMM yyyy"));
                        }

                        Device.BeginInvokeOnMainThread(() =>
                        {
                                ShowMessageAfterExport("The reservations have been emailed.", true);
                        }); 
                }
                catch (Exception e)
                {
                        // Proxy errors may arrive wrapped; an unpacked ReservationsAPIException
                        // supplies its ErrorMessage, and any other exception supplies its Message.
                        Exception unpackedException = ReservationsLib.Utils.ReservationsAPIExceptionUtils.UnpackException(e);

                        if (unpackedException is ReservationsLib.Exceptions.ReservationsAPIException)
                        {
                                ReservationsLib.Exceptions.ReservationsAPIException ex = unpackedException as ReservationsLib.Exceptions.ReservationsAPIException;

                                exception = ex.ErrorMessage;
                        }
                        else
                        {
                                exception = unpackedException.Message;
                        }

                        Device.BeginInvokeOnMainThread(() =>
                                {
                                        ShowMessageAfterExport(exception, false);
                                }
                        );
                }

                // Posted after the success or error message on both paths, so the loading dialog
                // closes once the call ends either way.
                Device.BeginInvokeOnMainThread(() =>
                        {
                                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
                        }
                );
        }

        async void ShowMessageAfterExport(string text, bool succeed)
        {
                // Cleared while the alert is open so OnBackButtonPressed falls through to the base
                // behaviour, and set again after the alert closes.
                App.CloseAppAfterBackButton = false;

                if (succeed)
                {
                        await Shell.Current.DisplayAlert("Email sended", text, "OK");
                }
                else
                {
                        await Shell.Current.DisplayAlert("Error", text, "OK");
                }

                App.CloseAppAfterBackButton = true;
        }

        /// <summary>
        /// Worker-task fetch: maps the picker text to a day-part code, loads the range, filters by
        /// day part, and hands the list or an error message to UpdateUIAfterGettingReservations on
        /// the main thread.
        /// </summary>
        void CallProxyForGetReservations()
        {
                bool isSucceed;
                loaded = false;
                string exception = null;
                List<ReservationsLib.Models.Domain.Reservation> result = new List<ReservationsLib.Models.Domain.Reservation>();
                
                string dayPart = null;

                try
                {
                        // Picker text not listed here leaves dayPart null, so only full-day
                        // entries pass the filter below; a null SelectedItem throws here and ends
                        // in the error path.
                        switch(dayPartPicker.SelectedItem.ToString())
                        {
                                case "Morning":
                                        dayPart = "MORNING";
                                        break;

                                case "Afternoon":
                                        dayPart = "AFTERNOON";
                                        break;

                                case "All reservations":
                                        dayPart = "ALL";
                                        break;
                        }

                        List<ReservationsLib.Models.Domain.Reservation> allResponseObjects;

                        // An equal start and end date is requested as a single day with a null
                        // end.
                        if (datePicker.Date == endDatePicker.Date)
                        {
                                allResponseObjects = App.reservationsProxy.GetReservationsByDate(datePicker.Date, null);
                        }
                        else
                        {
                                allResponseObjects = App.reservationsProxy.GetReservationsByDate(datePicker.Date, endDatePicker.Date);
                        }

                        // ConvertFulldayReservationsUtils runs on the whole list before filtering,
                        // so both the ALL branch and the filter work on its output.
                        allResponseObjects = ReservationsLib.Utils.ConvertFulldayReservationsUtils.ConvertReservations(allResponseObjects);
                        
                        // ALL keeps the converted list itself, with no filtering.
                        if(dayPart == "ALL")
                        {
                                result = allResponseObjects;
                        } 
                        else
                        {
                                foreach (var r in allResponseObjects)
                                {
                                        // Matching upper-cases the entry's day part before
                                        // comparing; for example a Morning selection keeps entries
                                        // whose DayPart upper-cases to MORNING.
                                        if (r.DayPart.ToUpper() == dayPart)
                                        {
                                                result.Add(r);
                                        }

                                        // Entries whose day part starts with FULLDAY are kept for
                                        // every filtered selection; such a value cannot also equal
                                        // MORNING or AFTERNOON, so the entry is added once.
                                        if(r.DayPart.ToUpper().StartsWith("FULLDAY"))
                                        {
                                                result.Add(r);
                                        }
                                }
                        }

                        isSucceed = true;
                }
                catch (Exception e)
                {
                        isSucceed = false;

                        Exception unpackedException = ReservationsLib.Utils.ReservationsAPIExceptionUtils.UnpackException(e);

                        if (unpackedException is ReservationsLib.Exceptions.ReservationsAPIException)
                        {
                                ReservationsLib.Exceptions.ReservationsAPIException ex = unpackedException as ReservationsLib.Exceptions.ReservationsAPIException;

                                exception = ex.ErrorMessage;
                        }
                        else
                        {
                                exception = unpackedException.Message;
                        }
                }

                // The result list is empty on failure, and isSucceed is assigned on both paths
                // before this post reads it.
                Device.BeginInvokeOnMainThread(() =>
                        UpdateUIAfterGettingReservations(result, isSucceed, exception));
        }

        /// <summary>
        /// Runs on the main thread: clears the previous views, then shows the tutorial once, an
        /// empty message, the grouped reservations, or the error; finally ends the refresh and may
        /// hide the loading dialog.
        /// </summary>
        async void UpdateUIAfterGettingReservations(List<ReservationsLib.Models.Domain.Reservation> reservations, bool isSucceed, string exception)
        {
                errorObjects.IsVisible = false;
                refreshButton.IsVisible = false;

                DeleteReservationObjects();

                if (isSucceed)
                {
                        #region Show first open overview tutorial
                        // The preference defaults to true, so the tutorial opens on the first
                        // successful load and the stored false keeps it from opening again.
                        bool showTutorial = Preferences.Get("FirstOpenReservationsOverview", true);

                        if (showTutorial)
                        {
                                OpenTutorial();
                                Preferences.Set("FirstOpenReservationsOverview", false);
                        }
                        #endregion

                        if (reservations.Count == 0)
                        {
                                errorText.Text = "There are no reservations";
                                refreshButton.IsVisible = false;
                                errorObjects.IsVisible = true;
                        }
                        else
                        {
                                // The first reservation's date gets its header before the loop, so
                                // the loop only adds headers when the date changes.
                                Label dateLabel = new Models.DateLabel();
                                reservationOverviewStackLayout.Children.Add(dateLabel);
                                reservationDateLabels.Add(dateLabel);
                                dateLabel.Text = reservations[0].ReservationDate.ToString("dd MMMM yyyy");
                                DateTime currentDate = reservations[0].ReservationDate;

                                foreach (ReservationsLib.Models.Domain.Reservation res in reservations)
                                {    
                                        // A header is added only when the date increases; with the
                                        // list in ascending date order this yields one header per
                                        // date, e.g. dates A, A, B give headers A and B with two
                                        // views under A. An earlier date appearing later gets no
                                        // header.
                                        if (res.ReservationDate > currentDate)
                                        {
                                                Label dLabel = new Models.DateLabel
                                                {
                                                        Text = res.ReservationDate.ToString("dd MMMM yyyy")
                                                };
                                                reservationOverviewStackLayout.Children.Add(dLabel);
                                                reservationDateLabels.Add(dLabel);
                                                currentDate = res.ReservationDate;
                                        }

                                        Models.ReservationOverviewObject reservationObject = new Models.ReservationOverviewObject(res);

                                        reservationOverviewStackLayout.Children.Add(reservationObject);
                                        reservationOverviewObjects.Add(reservationObject);
                                }
                        }
                }
                else
                {
                        // This exact API message is treated as an invalid session: the user is
                        // logged out and the method returns before the refresh state and the
                        // loaded flag are reset.
                        if (exception == "Unable to create token, email or verification code might be invalid")
                        {
                                App.appShell.OnLogout(null, null);
                                return;
                        }
                        else
                        {
                                errorText.Text = "Could not load reservations.";
                                refreshButton.IsVisible = true;
                                errorObjects.IsVisible = true;

                                App.CloseAppAfterBackButton = false;

                                await Shell.Current.DisplayAlert("Error", exception, "OK");

                                App.CloseAppAfterBackButton = true;
                        }
                }

                // Reached after the success path and the non-logout error path.
                refreshView.IsRefreshing = false;
                loaded = true;

                // The loading dialog is shared with UsersReservationsPage, so it is hidden only
                // when that page has also finished loading.
                if (UsersReservationsPage.loaded)
                {
                        Acr.UserDialogs.UserDialogs.Instance.HideLoading();
                }
        }

        /// <summary>
        /// Removes every tracked view and header from the stack and starts fresh lists, so repeated
        /// loads do not pile up children. The foreach casts each tracked object to StackLayout.
        /// </summary>
        void DeleteReservationObjects()
        {
                foreach (StackLayout resObj in reservationOverviewObjects)
                {
                        reservationOverviewStackLayout.Children.Remove(resObj);
                }
                
                foreach (Label dateToDelete in reservationDateLabels)
                {
                        reservationOverviewStackLayout.Children.Remove(dateToDelete);
                }
                
                reservationOverviewObjects = new List<Models.ReservationOverviewObject>();
                reservationDateLabels = new List<Label>();
        }

        /// <summary>
        /// Static callback for a finished delete: on success the deleted view is hidden rather than
        /// removed, so reservationOverviewObjects keeps it and both counts below look only at
        /// visible views.
        /// </summary>
        public static async void UpdateUIAfterDeletingReservation(Models.ReservationOverviewObject reservationObject, bool isSucceed, string exception)
        {
                if (isSucceed)
                {
                        // Hidden before counting, so the deleted view is left out of both counts.
                        reservationObject.IsVisible = false;
                        int reservationObjectsCount = 0;

                        DateTime reservationDateToDelete = reservationObject.Res.ReservationDate;
                        int sameDateReservationsCountAfter = 0;

                        foreach (Models.ReservationOverviewObject res in reservationsOverviewPage.reservationOverviewObjects)
                        {
                                if (res.IsVisible)
                                {
                                        reservationObjectsCount++;

                                        if (res.Res.ReservationDate == reservationDateToDelete)
                                        {
                                                sameDateReservationsCountAfter++;
                                        }
                                }
                        }

                        // Example: with two visible views on one date, deleting one leaves a count
                        // of 1 and the header stays; deleting the second makes it 0 and the header
                        // is hidden.
                        if (sameDateReservationsCountAfter == 0)
                        {
                                string textToDelete = reservationObject.Res.ReservationDate.ToString("dd MMMM yyyy");
                                
                                // Headers are matched by their formatted text, and only the first
                                // match is hidden.
                                foreach (Label label in reservationsOverviewPage.reservationDateLabels)
                                {
                                        if (label.Text == textToDelete)
                                        {
                                                label.IsVisible = false;
                                                break;
                                        }
                                }
                        }

                        // With no visible view left, the error panel is shown; refreshButton
                        // visibility is not changed here.
                        if (reservationObjectsCount == 0)
                        {       
                                reservationsOverviewPage.errorText.Text = "You have no reservations.";
                                reservationsOverviewPage.errorObjects.IsVisible = true;
                        }
                }
                else
                {
                        if (exception == "Unable to create token, email or verification code might be invalid")
                        {
                                App.appShell.OnLogout(null, null);
                                return;
                        }
                        else
                        {
                                App.CloseAppAfterBackButton = false;

                                await Shell.Current.DisplayAlert("Error", exception, "OK");

                                App.CloseAppAfterBackButton = true;
                        }
                }
                
                // Reached on success and on the non-logout error path; the logout path returns
                // first and leaves the dialog as it is.
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// The optional parameters let it serve both as an event handler and as a direct call from
        /// UpdateUIAfterGettingReservations.
        /// </summary>
        public async void OpenTutorial(object sender = null, EventArgs e = null)
        {
                await _popup.PushAsync(new TutorialViews.ReservationsOverviewTutorial(), true);
        }

        /// <summary>
        /// An open flyout is closed and the press consumed. Otherwise the press is also consumed
        /// while App.CloseAppAfterBackButton is true; this page clears that flag only around its
        /// alerts, when the base behaviour runs.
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
                else
                {
                        return base.OnBackButtonPressed();
                }
        }

        protected override void OnAppearing()
        {
                base.OnAppearing();
                // The start date is limited to 14 days either side of today's date in the
                // Europe/Amsterdam zone, converted from the device clock each time the page
                // appears.
                datePicker.MinimumDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "Europe/Amsterdam").Date.AddDays(-14);
                datePicker.MaximumDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "Europe/Amsterdam").Date.AddDays(14);
        }
    }
}
