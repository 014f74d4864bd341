/*
 * Wraps one run of the app on the console Phone host. The constructor points preferences at a new
 * temp file, turns off the first-start screen and, unless asked, the tutorials, clears popups left
 * by an earlier session, and starts an API server. Start builds a new Phone, Run sends text
 * commands, and both keep the latest screen so that Do can find elements in it.
 */
using PhoneHost;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;

namespace BribeLix.Tests
{
    /// <summary>
    /// The app on the console host against the API stand-in, with its own preferences file.
    /// </summary>
    public sealed class PhoneSession : IDisposable
    {
        readonly string preferences = Path.GetTempFileName();
        public ApiServer Server { get; }
        public string Screen { get; private set; }
        Phone phone;

        public PhoneSession(int mailPort = 1, bool tutorials = false)
        {
            // The variable is process-wide, so the most recently built session's file is the one
            // in use.
            Environment.SetEnvironmentVariable("BRIBELIX_PREFERENCES", preferences);
            Preferences.Set("FirstAppOpen", false);
            if (!tutorials)
                foreach (var page in new[] { "ReservationsPage", "AddReservationPage", "AccountsManagerPage", "ReservationsOverview" })
                    Preferences.Set("FirstOpen" + page, false);
            // PopupNavigation.Instance is static, so popups from a previous session are still
            // stacked.
            while (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.PopAsync();
            Server = new ApiServer(mailPort);
        }

        /// <summary>
        /// Each call builds a new Phone, so calling it again relaunches the app with the same
        /// preferences.
        /// </summary>
        public string Start() => Screen = (phone = new Phone(Server.Url)).Run("");

        public string SignIn(string email)
        {
            Start();
            return Run("signin " + email);
        }

        public string Run(string command) => Screen = phone.Run(command);

        /// <summary>
        /// Runs a command on the numbered element whose line holds the text, e.g. Do("tap", "button Cancel").
        /// </summary>
        public string Do(string verb, string element, string value = null)
        {
            // Element lines start with a number in brackets. First throws if no line holds the
            // text, and takes the earliest match; for example, "[3] button Cancel" gives "tap 3".
            string line = Screen.Split(Environment.NewLine).First(l => l.StartsWith("[") && l.Contains(element));
            return Run(verb + " " + line.Substring(1, line.IndexOf(']') - 1) + (value == null ? "" : " " + value));
        }

        public void Dispose()
        {
            Server.Dispose();
            File.Delete(preferences);
        }
    }
}
