/*
 * End-to-end tests that drive the app through PhoneSession, a text-rendered phone, against a live
 * API and the MySQL test database. xUnit builds the class once per test, so every test starts from
 * a reset database holding an admin and a regular user, plus a session with its own preferences
 * file. Tests type commands with Run, act on numbered screen elements with Do, and check the
 * returned screen text, the stored preferences and the database rows. The order of steps inside a
 * test matters, because Do looks for its element in the screen produced by the step before.
 */
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using Xunit;

namespace BribeLix.Tests
{
    public class AppTests : IDisposable
    {
        readonly PhoneSession app;
        /// <summary>
        /// Evaluated once, when the class is first used, from the Amsterdam calendar date, so every
        /// test in the run uses the same day.
        /// </summary>
        static readonly DateTime Tomorrow = Database.Today.AddDays(1);

        /// <summary>
        /// Runs before every test, so no test sees rows another test left behind.
        /// </summary>
        public AppTests()
        {
            Database.Reset();
            Database.Execute("INSERT INTO users(email, isAdmin) VALUES ('admin@example.com', TRUE), ('ann@example.com', FALSE)");
            app = new PhoneSession();
        }

        public void Dispose() => app.Dispose();

        [Fact]
        public void FirstStartAsksForTheReviewKeyAndSignsInWithIt()
        {
            // FirstAppOpen set to true, together with a reviewmode row for this version, makes the
            // start ask for a review key instead of opening the web login.
            Preferences.Set("FirstAppOpen", true);
            // The row stores the SHA-512 of the key, so typing the same six digits at the prompt
            // matches it.
            Database.Execute("INSERT INTO reviewmode VALUES ('android', @V, SHA2('123456', 512), TRUE)", ("@V", VersionTracking.CurrentVersion));

            Assert.Contains("PROMPT Sign in", app.Start());
            var screen = app.Run("123456");
            Assert.Contains("You have no reservations.", screen);
            // Signing in with the key stores the review account that ApiServer passes to the API,
            // and marks the user as logged in.
            Assert.Equal(("review@example.com", true), (Preferences.Get("email", ""), Preferences.Get("isLoggedIn", false)));
        }

        [Fact]
        public void AWrongKeyShowsTheErrorScreenWhoseRetryGoesOnToTheWebLogin()
        {
            Preferences.Set("FirstAppOpen", true);
            Database.Execute("INSERT INTO reviewmode VALUES ('android', @V, SHA2('123456', 512), TRUE)", ("@V", VersionTracking.CurrentVersion));
            app.Start();

            // A key that does not match the stored hash leads to the error screen. Its Try again
            // button goes on to the web login, where signin completes as the regular user.
            Assert.Contains("Something went wrong. Please try again.", app.Run("1"));
            app.Do("tap", "button Try again");
            Assert.Contains("You have no reservations.", app.Run("signin ann@example.com"));
        }

        [Fact]
        public void CancellingTheKeyGoesOnToTheWebLoginThatSignsIn()
        {
            Preferences.Set("FirstAppOpen", true);
            Database.Execute("INSERT INTO reviewmode VALUES ('android', @V, SHA2('123456', 512), TRUE)", ("@V", VersionTracking.CurrentVersion));
            app.Start();

            // Cancelling the prompt opens the sign-in web view; the next signin command stands for
            // its redirect.
            Assert.Contains("web view: https://login.microsoftonline.com/", app.Run("cancel"));
            var screen = app.Run("signin new+desk@example.com");
            Assert.Contains("You have no reservations.", screen);
            Assert.Contains("menu: My reservations | Logout", screen);
            Assert.Equal(("new+desk@example.com", true), (Preferences.Get("email", ""), Preferences.Get("isLoggedIn", false)));
            // The devices table stores the email's SHA-512, so the count is taken by hash. A user
            // not in the users table beforehand still gets one device row, and logging out removes
            // it.
            Assert.Equal(1, Database.Execute("SELECT COUNT(*) FROM devices WHERE userEmail = SHA2('new+desk@example.com', 512)"));
            app.Run("menu Logout");
            Assert.Equal(0, Database.Execute("SELECT COUNT(*) FROM devices"));
        }

        [Fact]
        public void MakeAFullDayReservationThenCancelIt()
        {
            // An admin sees three more menu entries than a regular user does.
            Assert.Contains("menu: My reservations | Accounts manager | Reservations overview | Logout", app.SignIn("admin@example.com"));
            app.Do("tap", "toolbar icon_add.png");
            // Renaming the zones table makes loading zones for the picked date fail, so the page
            // shows an Error alert. The finally block restores the table even if the assertion
            // fails; otherwise every later test would run without zones.
            Database.Execute("RENAME TABLE zones TO zones_off");
            try
            {
                Assert.Contains("ALERT Error:", app.Do("set", "date", Tomorrow.AddDays(1).ToString("yyyy-MM-dd")));
            }
            finally
            {
                Database.Execute("RENAME TABLE zones_off TO zones");
            }
            app.Run("ok");
            // The Make reservation button stays disabled until a zone is chosen.
            Assert.Contains("button Make reservation (disabled)", app.Do("set", "date", Tomorrow.ToString("yyyy-MM-dd")));
            // The entry shows the zone name and its free places: both 2A desks are free, so it
            // reads 2 places.
            app.Do("set", "picker Zone", "2A Long Wing: 2 places");
            var mine = app.Do("tap", "button Make reservation");
            // The new booking is listed as full day, 8:00-18:00.
            Assert.Contains("8:00-18:00 - 2A Long Wing", mine);

            app.Do("tap", "toolbar icon_add.png");
            app.Do("set", "date", Tomorrow.ToString("yyyy-MM-dd"));
            app.Do("set", "picker Day part", "0");
            app.Do("set", "picker Zone", "0");
            // The first entry of each picker gives a booking that overlaps the full-day one, and
            // the app reports the clash.
            Assert.Contains("ALERT Error: You already have a reservation at that time.", app.Do("tap", "button Make reservation"));
            app.Run("ok");
            // Going back returns to My reservations, where the single booking offers a Cancel
            // button.
            app.Run("back");

            Assert.Contains("ALERT Confirm: Are you sure you want to cancel the reservation?", app.Do("tap", "button Cancel"));
            Assert.Contains("You have no reservations.", app.Run("yes"));
            Assert.Equal(0, Database.Execute("SELECT COUNT(*) FROM reservations"));
        }

        [Fact]
        public void MyReservationsLeaveOutThePastAndShowDayPartsAndZones()
        {
            // One booking yesterday and one tomorrow afternoon; only the future one must be
            // listed.
            Database.Execute("INSERT INTO reservations(userID, date, deskID, dayPart) SELECT userID, @D, (SELECT MIN(ID) FROM desks WHERE zone = '2A'), 'MORNING' FROM users WHERE email = 'ann@example.com'", ("@D", Database.Today.AddDays(-1)));
            Database.Execute("INSERT INTO reservations(userID, date, deskID, dayPart) SELECT userID, @D, (SELECT MIN(ID) FROM desks WHERE zone = 'Unassigned desks'), 'AFTERNOON' FROM users WHERE email = 'ann@example.com'", ("@D", Tomorrow));

            var screen = app.SignIn("ann@example.com");
            Assert.Contains("menu: My reservations | Logout", screen);
            Assert.DoesNotContain(Database.Today.AddDays(-1).ToString("dd-MM-yyyy"), screen);
            // The afternoon part is shown as 12:30-18:00, on its own line under the date.
            Assert.Contains(Tomorrow.ToString("dd-MM-yyyy") + Environment.NewLine + "12:30-18:00" + Environment.NewLine, screen);

            Database.Execute("INSERT INTO reservations(userID, date, deskID, dayPart) SELECT userID, @D, (SELECT MIN(ID) FROM desks WHERE zone = '2A'), 'MORNING' FROM users WHERE email = 'ann@example.com'", ("@D", Tomorrow.AddDays(1)));
            // A pull refreshes the list and picks up a row inserted directly in the database. On
            // this page morning reads 8:00-12:30, while the overview pages show 8:00-12:00.
            Assert.Contains("8:00-12:30 - 2A Long Wing", app.Run("pull"));
        }

        [Fact]
        public void AccountsManagerSearchesSwitchesAdminAndDeletes()
        {
            app.SignIn("admin@example.com");
            app.Run("menu Accounts manager");
            // The search text is upper case but still finds the regular user, and the admin row is
            // filtered out.
            var found = app.Do("set", "search", "ANN");
            Assert.DoesNotContain("admin@example.com", found);

            // Flipping a switch asks for confirmation first; answering no leaves it off.
            Assert.Contains("ALERT Confirm: Are you sure you want to set admin account to True for ann@example.com?", app.Do("set", "switch off", "on"));
            Assert.Contains("switch off", app.Run("no"));
            app.Do("set", "switch off", "on");
            app.Run("yes");
            // The sleep gives the update time to reach the database before the check, which reads
            // isAdmin TRUE as 1.
            Thread.Sleep(500);
            Assert.Equal(1, Database.Execute("SELECT isAdmin FROM users WHERE email = 'ann@example.com'"));

            app.Do("tap", "button Delete");
            Assert.DoesNotContain("ann@example.com" + Environment.NewLine, app.Run("yes"));
            Assert.Equal(0, Database.Execute("SELECT COUNT(*) FROM users WHERE email = 'ann@example.com'"));
        }

        [Fact]
        public void ReservationsOverviewListsCancelsAndExportsEveryonesReservations()
        {
            // Creates an SMTP sink on a random loopback port and a second session whose API mails
            // to it. The class's own session remains alongside.
            using var sink = netDumbster.smtp.Configuration.Configure().WithAddress(System.Net.IPAddress.Loopback).WithRandomPort().Build();
            using var session = new PhoneSession(sink.Configuration.Port);
            // Every user gets a morning booking tomorrow on the lowest desk id.
            Database.Execute("INSERT INTO reservations(userID, date, deskID, dayPart) SELECT userID, @D, (SELECT MIN(ID) FROM desks), 'MORNING' FROM users", ("@D", Tomorrow));
            session.SignIn("admin@example.com");
            session.Run("menu Reservations overview");

            // The range element is found by its start-date text; setting the end to tomorrow lists
            // both users.
            var list = session.Do("set", "(" + Database.Today.ToString("yyyy-MM-dd") + " to", Tomorrow.ToString("yyyy-MM-dd"));
            // Bookings are grouped under the long date, with each email shown with its first
            // letter in upper case.
            Assert.Contains(Tomorrow.ToString("dd MMMM yyyy") + Environment.NewLine + "Admin@example.com:" + Environment.NewLine + "8:00-12:00 - 2A Long Wing", list);
            Assert.Contains("Ann@example.com:", list);
            // Filtering to afternoon hides users who only have morning bookings.
            Assert.DoesNotContain("Ann@example.com:", session.Do("set", "picker Day part", "Afternoon"));
            session.Do("set", "picker Day part", "All reservations");

            // Do takes the first Cancel button, which belongs to the admin's entry because it is
            // listed first.
            session.Do("tap", "button Cancel");
            Assert.DoesNotContain("Admin@example.com:", session.Run("yes"));
            Assert.Contains("ALERT Email sended: The reservations have been emailed.", session.Do("tap", "button Export reservations"));
            // The export mail holds the remaining booking as a CSV row in its raw data.
            Assert.Contains("ann@example.com,8:00-12:00," + Tomorrow.ToString("dd-MM-yyyy"), sink.ReceivedEmail.Single().Data);

            session.Run("ok");
            sink.Stop();
            // With the sink stopped, export shows the connection error from sending the mail.
            Assert.Contains("ALERT Error: Connection refused", session.Do("tap", "button Export reservations"));
        }

        [Fact]
        public void UserOverviewOpensAUsersReservationsToCancelThere()
        {
            Database.Execute("INSERT INTO reservations(userID, date, deskID, dayPart) SELECT userID, @D, (SELECT MIN(ID) FROM desks), 'MORNING' FROM users WHERE email = 'ann@example.com'", ("@D", Tomorrow));
            app.SignIn("admin@example.com");
            app.Run("menu Reservations overview");
            app.Run("tab User overview");
            // A lower-case search for the regular user hides the admin.
            Assert.DoesNotContain("admin@example.com", app.Do("set", "search", "ann"));

            // Reservations opens that user's bookings. Cancelling the only one there empties the
            // list.
            var list = app.Do("tap", "button Reservations");
            Assert.Contains("ann@example.com" + Environment.NewLine, list);
            Assert.Contains("8:00-12:00 - 2A Long Wing", list);
            app.Do("tap", "button Cancel");
            Assert.Contains("You have no reservations.", app.Run("yes"));
        }

        [Fact]
        public void DatePickerTextsBindFromMarkup()
        {
            // Loads the picker from markup with indexer bindings, so each text property is shown
            // to accept a binding.
            var picker = new BribeLix.Models.CustomDatePicker().LoadFromXaml("<m:CustomDatePicker xmlns=\"http://xamarin.com/schemas/2014/forms\" " +
                "xmlns:m=\"clr-namespace:BribeLix.Models;assembly=BribeLix\" DoneButtonText=\"{Binding [0]}\" CancelButtonText=\"{Binding [1]}\" TitleText=\"{Binding [2]}\" />");
            picker.BindingContext = new[] { "Done", "Cancel", "Date" };
            Assert.Equal(("Done", "Cancel", "Date"), (picker.DoneButtonText, picker.CancelButtonText, picker.TitleText));
        }

        [Fact]
        public void TutorialsShowOnFirstOpenAndTheMapSwitchesWings()
        {
            // With tutorials enabled, the FirstOpen keys stay unset in this session's new
            // preferences file, so the first-open popups appear.
            using var fresh = new PhoneSession(tutorials: true);
            var screen = fresh.SignIn("admin@example.com");
            Assert.Contains("---- popup ----" + Environment.NewLine + "Welcome to the 'My Reservations' page.", screen);
            // Four taps on the popup's unlabelled button step through the tutorial to its end.
            for (int step = 0; step < 4; step++)
                screen = fresh.Do("tap", "button ");
            Assert.DoesNotContain("---- popup ----", screen);
            // Finishing the tutorial stores false, so it does not show again.
            Assert.False(Preferences.Get("FirstOpenReservationsPage", true));

            // Turns the add-page tutorial off before that page is opened.
            Preferences.Set("FirstOpenAddReservationPage", false);
            fresh.Do("tap", "toolbar icon_add.png");
            Assert.Contains("2A Long Wing" + Environment.NewLine + "web view: (page)", fresh.Do("tap", "toolbar MapIcon.png"));
            // After switching to 2C, the map offers a Show 2A button. The replacements let the
            // check match it whether it is element 1 or 2.
            Assert.Contains("[2] button Show 2A", fresh.Do("tap", "button Show 2C").Replace("2C Short Wing", "").Replace("[1] button", "[2] button"));
            Assert.DoesNotContain("---- popup ----", fresh.Do("tap", "button Close"));
        }

        [Fact]
        public void LogoutFromAnAdminPageAndARefusedSessionBothReturnToLogin()
        {
            app.SignIn("admin@example.com");
            app.Run("menu Accounts manager");
            // Logging out from an admin page returns to login, clears the stored email and login
            // flag, and deletes the device row.
            var login = app.Run("menu Logout");
            Assert.Contains("==== LoginPage ====", login);
            Assert.Equal(("", false), (Preferences.Get("email", "x"), Preferences.Get("isLoggedIn", true)));
            Assert.Equal(0, Database.Execute("SELECT COUNT(*) FROM devices"));

            app.Run("signin admin@example.com");
            // With the device row gone, the API refuses the stored session, so a restart falls
            // back to login and clears isLoggedIn.
            Database.Execute("DELETE FROM devices");
            Assert.Contains("==== LoginPage ====", app.Start());
            Assert.False(Preferences.Get("isLoggedIn", true));
        }
    }
}
