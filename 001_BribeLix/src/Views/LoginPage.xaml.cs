/*
 * Runs the sign-in screen. A WebView shows an OAuth authorize page that returns an id token in the
 * URL fragment. The token is sent to the app's reservations proxy in exchange for a
 * SignInResponse, and its secret key and email are stored in Preferences before the page pops
 * itself. On the first launch, a background check asks the proxy whether review mode applies to
 * this version and platform; if it does, a prompt lets the user enter a key instead. Proxy calls
 * run on Task.Run threads and hand their results back through Device.BeginInvokeOnMainThread,
 * because only the main thread may touch the views.
 */
using Acr.UserDialogs;
using BribeLix.Models;
using Rg.Plugins.Popup.Services;
using System;
using System.Net.Http;
using System.Web;
using ReservationsLib.Exceptions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;

namespace BribeLix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Set true when a redirect to the index page starts a sign-in, and false again after a
        /// failure. OnSiteLoaded reads it so it does not repeat a sign-in that OnSiteLoading
        /// already started.
        /// </summary>
        bool loggedIn;

        /// <summary>
        /// Set once any page finishes loading. While it is false, the first Navigated event for the
        /// redirect page is ignored instead of being used to sign in.
        /// </summary>
        bool PageLoaded = false;
        /// <summary>
        /// Empty HTML given to the replacement WebView after a failed load, so the new view starts
        /// on a blank page instead of the address that failed.
        /// </summary>
        HtmlWebViewSource FailedLoadingSource = new HtmlWebViewSource();
        public LoginPage()
        {
            InitializeComponent();

            // FirstAppOpen defaults to true, so a fresh install takes the review-mode check first,
            // while later launches go straight to the web login.
            if (Preferences.Get("FirstAppOpen", true))
            {
                // Stays up until UpdateUIAfterGettingReviewMode hides it on the main thread.
                UserDialogs.Instance.ShowLoading();
                Task.Run(() => CallProxyForGettingReviewMode());
            }
            else
            {
                webview.Navigated += OnSiteLoaded;
                webview.Navigating += OnSiteLoading;
                // The error text and Try again button are prepared while ErrorObjects is hidden,
                // so they only appear once a failure makes ErrorObjects visible.
                ErrorText.Text = "Something went wrong, please try again.";
                TryAgain.IsVisible = true;
                ErrorObjects.IsVisible = false;
                // State and nonce get new GUIDs on every load. response_mode=fragment makes the
                // token come back after '#' in the redirect, where OnSiteLoading reads it.
                webview.Source = string.Format("https://login.microsoftonline.com/TENANT_ID/oauth2/v2.0/authorize?response_type=id_token&scope=User.Read%20openid%20profile&client_id=CLIENT_ID&redirect_uri=https://reservations-api-test.example/index.html&state={0}&nonce={1}&client_info=1&x-client-SKU=MSAL.JS&x-client-Ver=1.4.10&client-request-id=c4f4f2de-4b77-4d8a-9b97-04c7e685d264&response_mode=fragment&sso_reload=true", Guid.NewGuid(), Guid.NewGuid());
                FailedLoadingSource.Html = "";
            }
        }

        /// <summary>
        /// Runs on a worker thread. When the proxy reports review mode for this version and
        /// platform, it prompts for a key and signs in with it; otherwise it continues to the web
        /// login. Failures end in UpdateUIAfterGettingReviewMode with false.
        /// </summary>
        void CallProxyForGettingReviewMode()
        {
            // Captured by the callbacks below. It stays empty on success paths and holds the
            // unpacked error message on failure.
            string exception = "";
            try
            {
                string platform;
                // Platforms other than iOS and Android send null as the platform.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        platform = "ios";
                        break;
                    case Device.Android:
                        platform = "android";
                        break;
                    default:
                        platform = null;
                        break;
                }
                if (App.reservationsProxy.ReviewMode(VersionTracking.CurrentVersion, platform))
                {
                    // Prompt only shows the dialog and returns; the entered key arrives later in
                    // OnAction, after this method has finished.
                    UserDialogs.Instance.Prompt(new PromptConfig
                    {
                        Message = "Please enter a sign in key, if you are a Fabrikam employee, click cancel.",
                        CancelText = "Cancel",
                        Placeholder = "Key",
                        Title = "Sign in",
                        OnAction = (result) =>
                        {
                            // OK signs in directly through review mode; Cancel falls through to
                            // the normal web login.
                            if (result.Ok)
                            {
                                // The callback runs after the surrounding try has finished, so a
                                // refused key is caught here and shows the error screen.
                                try
                                {
                                    var signinresponse = App.reservationsProxy.SignInWithReviewMode(result.Text, VersionTracking.CurrentVersion, platform);
                                    // This path skips UpdateUIAfterGettingReviewMode, so
                                    // FirstAppOpen stays true and the review check runs again on
                                    // the next launch.
                                    Device.BeginInvokeOnMainThread(() => UpdateUIAfterSignIn(true, exception, signinresponse));
                                }
                                catch (Exception e)
                                {
                                    Exception unpackedException = ReservationsLib.Utils.ReservationsAPIExceptionUtils.UnpackException(e);
                                    // API errors contribute their ErrorMessage; any other unpacked
                                    // exception contributes its Message.
                                    exception = unpackedException is ReservationsAPIException apiException ? apiException.ErrorMessage : unpackedException.Message;
                                    Device.BeginInvokeOnMainThread(() => UpdateUIAfterGettingReviewMode(false, exception));
                                }
                            }
                            else
                            {
                                // Success here means "go on to the web login", not that anyone is
                                // signed in yet.
                                bool isSucceed = true;
                                Device.BeginInvokeOnMainThread(() => UpdateUIAfterGettingReviewMode(isSucceed, exception));
                            }
                        }
                    });
                }
                else
                {
                    bool isSucceed = true;
                    Device.BeginInvokeOnMainThread(() => UpdateUIAfterGettingReviewMode(isSucceed, exception));
                }

            }
            catch (Exception e)
            {
                bool isSucceed = false;
                // Same unpacking as in the prompt callback. A failed check leaves FirstAppOpen
                // true, so the check repeats on the next launch.
                Exception unpackedException = ReservationsLib.Utils.ReservationsAPIExceptionUtils.UnpackException(e);
                if (unpackedException is ReservationsAPIException)
                {
                    ReservationsAPIException apiException = unpackedException as ReservationsAPIException;
                    exception = apiException.ErrorMessage;
                }
                else
                {
                    exception = unpackedException.Message;
                }
                Device.BeginInvokeOnMainThread(() => UpdateUIAfterGettingReviewMode(isSucceed, exception));
            }
        }

        /// <summary>
        /// Runs on the main thread. On success, it records that the first-launch check is done and
        /// starts the web login. On failure, it shows the error panel with Try again.
        /// </summary>
        void UpdateUIAfterGettingReviewMode(bool isSucceed, string exception)
        {
            if (isSucceed)
            {
                Preferences.Set("FirstAppOpen", false);
                webview.Navigated += OnSiteLoaded;
                webview.Navigating += OnSiteLoading;
                webview.Source = string.Format("https://login.microsoftonline.com/TENANT_ID/oauth2/v2.0/authorize?response_type=id_token&scope=User.Read%20openid%20profile&client_id=CLIENT_ID&redirect_uri=https://reservations-api-test.example/index.html&state={0}&nonce={1}&client_info=1&x-client-SKU=MSAL.JS&x-client-Ver=1.4.10&client-request-id=c4f4f2de-4b77-4d8a-9b97-04c7e685d264&response_mode=fragment&sso_reload=true", Guid.NewGuid(), Guid.NewGuid());
                FailedLoadingSource.Html = "";
                UserDialogs.Instance.HideLoading();
            }
            else
            {
                // "Try again" loads the web login, which needs these handlers to sign in.
                webview.Navigated += OnSiteLoaded;
                webview.Navigating += OnSiteLoading;
                loggedIn = false;
                ErrorText.Text = "Something went wrong. Please try again.";
                TryAgain.IsVisible = true;
                UserDialogs.Instance.HideLoading();
                webview.IsVisible = false;
                ErrorObjects.IsVisible = true;
            }
        }

        /// <summary>
        /// Fires before the WebView follows a link. A redirect to either index page means the
        /// authorize page has issued a token, so sign-in starts before that page loads.
        /// </summary>
        void OnSiteLoading(object sender, WebNavigatingEventArgs args)
        {
            if (args.Url.ToLower().StartsWith("https://reservations-api.example/index.html") || args.Url.ToLower().StartsWith("https://reservations-api-test.example/index.html"))
            {
                // Set before the background call, so the Navigated event for this same redirect
                // returns without signing in again.
                loggedIn = true;
                ErrorText.Text = "Signing in...";
                TryAgain.IsVisible = false;
                UserDialogs.Instance.HideLoading();
                // Replacing '#' with '?' turns the fragment into a query. Because the whole URL is
                // parsed, the part before '?' folds into the first key. For example,
                // "index.html#id_token=abc&state=x" gives the pairs "…index.html?id_token"="abc"
                // and "state"="x", and Get(0) returns "abc". This relies on the token being the
                // first fragment parameter.
                string token = HttpUtility.ParseQueryString(args.Url.Replace('#', '?')).Get(0);
                UserDialogs.Instance.ShowLoading();
                Task.Run(() => CallProxyForSignIn(token));
            }
        }

        /// <summary>
        /// For the redirect page, this is a fallback that signs in only when OnSiteLoading has not.
        /// For other pages, it either shows the error panel or hides the loading dialog.
        /// </summary>
        void OnSiteLoaded(object sender, WebNavigatedEventArgs args)
        {
            if (args.Url.ToLower().StartsWith("https://reservations-api.example/index.html") || args.Url.ToLower().StartsWith("https://reservations-api-test.example/index.html"))
            {
                // The first completed load of the redirect page, before any other page has loaded,
                // only sets the flag and starts nothing.
                if (!PageLoaded)
                {
                    PageLoaded = true;
                    return;
                }
                else if (loggedIn)
                {
                    // OnSiteLoading already started sign-in for this redirect.
                    return;
                }
                else
                {
                    // Same token extraction as in OnSiteLoading: the value of the first fragment
                    // pair.
                    string token = HttpUtility.ParseQueryString(args.Url.Replace('#', '?')).Get(0);
                    UserDialogs.Instance.ShowLoading();
                    Task.Run(() => CallProxyForSignIn(token));
                }
            }
            else
            {
                // Any page other than the redirect that failed to load.
                if (args.Result != WebNavigationResult.Success)
                {
                    ErrorText.Text = "Something went wrong. Please try again.";
                    TryAgain.IsVisible = true;
                    // Index 1 is the WebView, because it follows ErrorObjects in the XAML.
                    // Reordering the layout would replace the wrong child.
                    // The field follows the new view, so a retry loads the one on screen.
                    MainStackLayout.Children[1] = webview = new WebView
                    {
                        Source = FailedLoadingSource,
                        HeightRequest = 10000000,
                        WidthRequest = 10000000
                    };
                    // The new view needs its own handlers, since those on the discarded view no
                    // longer fire for the screen.
                    webview.Navigated += OnSiteLoaded;
                    webview.Navigating += OnSiteLoading;
                    webview.Source = FailedLoadingSource;
                    webview.IsVisible = false;
                    ErrorObjects.IsVisible = true;
                    UserDialogs.Instance.HideLoading();
                }
                else
                {
                    // A page other than the redirect, such as the authorize page, has loaded, so
                    // later loads of the redirect page are treated as real.
                    PageLoaded = true;
                    ErrorText.Text = "Signing in...";
                    TryAgain.IsVisible = false;
                    UserDialogs.Instance.HideLoading();
                }
            }
        }

        /// <summary>
        /// Worker thread. It exchanges the id token for a SignInResponse, or reduces any error to a
        /// message, then passes the result to UpdateUIAfterSignIn on the main thread. The response
        /// stays null when SignIn throws.
        /// </summary>
        void CallProxyForSignIn(string token)
        {
            bool isSucceed;
            string exception = "";
            ReservationsLib.Models.Responses.SignInResponse response = null;
            try
            {
                response = App.reservationsProxy.SignIn(token);
                isSucceed = true;
            }
            catch (Exception e)
            {
                isSucceed = false;
                Exception ex = ReservationsLib.Utils.ReservationsAPIExceptionUtils.UnpackException(e);
                if (ex is ReservationsAPIException)
                {
                    ReservationsAPIException apiException = ex as ReservationsAPIException;
                    exception = apiException.ErrorMessage;
                }
                else
                {
                    exception = ex.Message;
                }
            }
            Device.BeginInvokeOnMainThread(() => UpdateUIAfterSignIn(isSucceed, exception, response));
        }

        /// <summary>
        /// async void so it can await the pop; called on the main thread.
        /// </summary>
        async void UpdateUIAfterSignIn(bool isSucceed, string exception, ReservationsLib.Models.Responses.SignInResponse response)
        {
            // Cookies are cleared on both success and failure through the platform's IClearCookies
            // implementation.
            DependencyService.Get<IClearCookies>().Clear();
            if (isSucceed)
            {
                // The response is only read on this path, since it stays null when SignIn threw.
                Preferences.Set("secretKey", response.SecretKey);
                Preferences.Set("isLoggedIn", true);
                Preferences.Set("email", response.Email);
                webview.IsVisible = false;
                ErrorText.Text = "Loading...";
                ErrorObjects.IsVisible = true;
                TryAgain.IsVisible = false;
                App.LoginPageOpened = false;
                // Popped without animation once App.LoginPageOpened has been cleared.
                await Shell.Current.Navigation.PopAsync(false);
            }
            else
            {
                // Reset so a later redirect can start a new sign-in from OnSiteLoaded.
                loggedIn = false;
                ErrorText.Text = "Something went wrong. Please try again.";
                TryAgain.IsVisible = true;
                UserDialogs.Instance.HideLoading();
                webview.IsVisible = false;
                ErrorObjects.IsVisible = true;
            }
        }

        /// <summary>
        /// Restarts the web login with fresh state and nonce GUIDs. OnSiteLoaded hides the loading
        /// dialog shown here once a page loads or fails.
        /// </summary>
        public void OnReload(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading();
            webview.IsVisible = true;
            TryAgain.IsVisible = true;
            ErrorText.Text = "Something went wrong. Please try again.";
            ErrorObjects.IsVisible = false;
            webview.Source = string.Format("https://login.microsoftonline.com/TENANT_ID/oauth2/v2.0/authorize?response_type=id_token&scope=User.Read%20openid%20profile&client_id=CLIENT_ID&redirect_uri=https://reservations-api-test.example/index.html&state={0}&nonce={1}&client_info=1&x-client-SKU=MSAL.JS&x-client-Ver=1.4.10&client-request-id=c4f4f2de-4b77-4d8a-9b97-04c7e685d264&response_mode=fragment&sso_reload=true", Guid.NewGuid(), Guid.NewGuid());
        }

        protected override void OnAppearing()
        {
            // Restored to Flyout in OnDisappearing.
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;
            base.OnAppearing();
            // While this is true, OnBackButtonPressed swallows back presses that are not closing
            // the flyout.
            App.CloseAppAfterBackButton = true;
            UserDialogs.Instance.ShowLoading();
        }

        protected override void OnDisappearing()
        {
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
            App.CloseAppAfterBackButton = false;
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // An open flyout is closed first. Otherwise, while CloseAppAfterBackButton is true,
            // returning true consumes the press, so back does not leave this page.
            if (Shell.Current.FlyoutIsPresented)
            {
                Shell.Current.FlyoutIsPresented = false;
                return true;
            }
            else if (App.CloseAppAfterBackButton)
            {
                return true;
            }
            else
            {
                return base.OnBackButtonPressed();
            }
        }
    }
}
