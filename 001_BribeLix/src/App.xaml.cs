using ReservationsLib.Models.Settings;
using ReservationsLib.Proxies;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace BribeLix
{
    public partial class App : Application
    {
        public static ReservationsAPIProxy reservationsProxy;
        public static AppShell appShell;
        /// <summary>
        /// Set while a login page is on the navigation stack, so that no second one is pushed.
        /// </summary>
        public static bool LoginPageOpened = false;
        /// <summary>
        /// While true, the pages swallow the back button instead of navigating back.
        /// </summary>
        public static bool CloseAppAfterBackButton = false;

        /// <summary>
        /// Uses the API host that the login redirect names.
        /// </summary>
        public App() : this(new AppSettings { ReservationsAPIUrl = "https://reservations-api-test.example/" })
        {
        }

        public App(AppSettings appSettings)
        {
            InitializeComponent();

            LoginPageOpened = false;
            reservationsProxy = new ReservationsAPIProxy(appSettings);
            appShell = AppShell.appShell = new AppShell();
            MainPage = appShell;
        }
    }
}
