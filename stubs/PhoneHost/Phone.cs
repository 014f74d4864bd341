// Stand-in for the phone platform (Android): starts App, answers Shell navigation, shows alerts,
// prompts, popups and web views, and prints the current screen as text after each command.
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Web;
using Acr.UserDialogs;
using BribeLix;
using BribeLix.Models;
using ReservationsLib.Models.Settings;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    public sealed class Phone
    {
        static readonly PropertyInfo IsPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        readonly UiThread ui = new UiThread();
        readonly Dialogs dialogs = new Dialogs();
        readonly List<object> interactive = new List<object>();
        readonly HashSet<WebView> webViews = new HashSet<WebView>();
        readonly HashSet<ShellSection> sections = new HashSet<ShellSection>();
        (AlertArguments Alert, Page Sender)? openAlert;

        public App App { get; private set; }

        /// <summary>
        /// Sets up the platform and starts the app with its proxy pointed at apiUrl.
        /// </summary>
        public Phone(string apiUrl)
        {
            Device.PlatformServices = new PlatformServices(ui);
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            DependencyService.Register<IClearCookies, ClearCookies>();
            UserDialogs.Instance = dialogs;
            ui.Send(_ =>
            {
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (sender, alert) => openAlert = (alert, sender));
                App = new App(new AppSettings { ReservationsAPIUrl = apiUrl });
            }, null);
        }

        /// <summary>
        /// Runs one command, waits until the UI has settled and returns the screen.
        /// </summary>
        public string Run(string command)
        {
            string answer = ui.Invoke(() => Execute(command.Trim()));
            Settle();
            return (answer == null ? "" : answer + Environment.NewLine) + ui.Invoke(Print);
        }

        Shell Shell => App.MainPage as Shell;

        string Execute(string command)
        {
            // An empty line returns here, before the alert and prompt checks, so it leaves an open
            // alert or prompt waiting. A prompt is answered by the next non-empty line: "cancel"
            // gives Ok false with empty text, and any other line gives Ok true with that line as
            // the text.
            if (command == "")
                return null;
            string word = command.Split(' ')[0];
            string rest = command.Length > word.Length ? command.Substring(word.Length + 1).Trim() : "";
            if (openAlert != null)
            {
                var (alert, _) = openAlert.Value;
                openAlert = null;
                // Any typed answer closes the alert: "yes", "ok" or the accept button's own text
                // gives true, and anything else gives false. A phone only closes an alert when one
                // of its buttons is tapped.
                alert.SetResult(command.Equals("yes", StringComparison.OrdinalIgnoreCase) || command.Equals("ok", StringComparison.OrdinalIgnoreCase) || command == alert.Accept);
                return null;
            }
            if (dialogs.OpenPrompt != null)
            {
                var prompt = dialogs.OpenPrompt;
                dialogs.OpenPrompt = null;
                prompt.OnAction(command == "cancel" ? new PromptResult(false, "") : new PromptResult(true, command));
                return null;
            }
            switch (word)
            {
                case "tap":
                    switch (Element(rest))
                    {
                        case Button button: ((IButtonController)button).SendClicked(); break;
                        case ToolbarItem item: ((IMenuItemController)item).Activate(); break;
                        case Switch toggle: toggle.IsToggled = !toggle.IsToggled; break;
                        default: return "Nothing to tap there.";
                    }
                    return null;
                case "set":
                    int space = rest.IndexOf(' ');
                    string value = space < 0 ? "" : rest.Substring(space + 1);
                    switch (Element(space < 0 ? rest : rest.Substring(0, space)))
                    {
                        case Picker picker:
                            picker.SelectedIndex = int.TryParse(value, out int index) ? index : picker.Items.IndexOf(value);
                            break;
                        case DatePicker date: date.Date = DateTime.Parse(value); break;
                        case SearchBar search: search.Text = value; break;
                        case Switch toggle: toggle.IsToggled = value == "on"; break;
                        default: return "Nothing to set there.";
                    }
                    return null;
                case "menu":
                    var entry = FlyoutEntries().FirstOrDefault(e => Title(e) == rest);
                    if (entry == null)
                        return "No menu entry " + rest + ".";
                    Shell.FlyoutIsPresented = true;
                    ((IShellController)Shell).OnFlyoutItemSelected(entry);
                    return null;
                case "tab":
                    if (Shell.CurrentPage is TabbedPage tabs && tabs.Children.FirstOrDefault(c => c.Title == rest) is Page tab)
                    {
                        tabs.CurrentPage = tab;
                        return null;
                    }
                    return "No tab " + rest + ".";
                case "pull":
                    var refresh = Descendants(Shell.CurrentPage is TabbedPage t ? t.CurrentPage : Shell.CurrentPage).OfType<RefreshView>().FirstOrDefault();
                    if (refresh == null)
                        return "Nothing to pull.";
                    refresh.IsRefreshing = true;
                    return null;
                case "back":
                    if (PopupNavigation.Instance.PopupStack.LastOrDefault() is Page popup)
                    {
                        if (!popup.SendBackButtonPressed())
                            PopupNavigation.Instance.PopAsync();
                    }
                    else
                        Shell.SendBackButtonPressed();
                    return null;
                case "signin":
                    return SignIn(rest);
                default:
                    return "Commands: tap N, set N VALUE, menu TITLE, tab TITLE, pull, back, signin EMAIL, quit.";
            }
        }

        object Element(string number) =>
            int.TryParse(number, out int n) && n >= 1 && n <= interactive.Count ? interactive[n - 1] : null;

        /// <summary>
        /// The sign-in stand-in: answers the Microsoft sign-in page on screen the way the real page
        /// does, by navigating to the page's own redirect_uri with an id_token for the e-mail.
        /// </summary>
        string SignIn(string email)
        {
            var web = webViews.FirstOrDefault(w => w.IsVisible && (w.Source as UrlWebViewSource)?.Url?.Contains("redirect_uri=") == true);
            if (web == null)
                return "No sign-in page is open.";
            var query = HttpUtility.ParseQueryString(new Uri(((UrlWebViewSource)web.Source).Url).Query);
            string idToken = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                issuer: "https://login.microsoftonline.com/", audience: query["client_id"], expires: DateTime.UtcNow.AddHours(1),
                claims: new[] { new Claim("email", email), new Claim("preferred_username", email), new Claim("nonce", query["nonce"] ?? "") }));
            // The id_token is written without signing credentials, so its signature part is empty,
            // unlike the tokens Microsoft's sign-in issues. session_state is a new random GUID on
            // each sign-in.
            web.Source = query["redirect_uri"] + "#id_token=" + idToken + "&state=" + query["state"] + "&session_state=" + Guid.NewGuid();
            return null;
        }

        /// <summary>
        /// Waits until the UI thread is idle and nothing is loading, or an alert or prompt waits
        /// for input; at most 20 seconds.
        /// </summary>
        void Settle()
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            int quiet = 0;
            while (DateTime.UtcNow < deadline && quiet < 4)
            {
                Thread.Sleep(50);
                bool busy = ui.Invoke(() =>
                {
                    Realize();
                    bool waiting = openAlert != null || dialogs.OpenPrompt != null;
                    return !waiting && (dialogs.Loading || Descendants(Shell).OfType<RefreshView>().Any(r => r.IsRefreshing && Visible(r)));
                });
                quiet = busy || !ui.Idle ? 0 : quiet + 1;
            }
        }

        /// <summary>
        /// What a renderer does for what is on screen: the shown page's content is created and
        /// enabled, navigation requests are answered, and web views load their source.
        /// </summary>
        void Realize()
        {
            foreach (var section in Shell.Items.SelectMany(i => i.Items).Where(sections.Add))
                ((IShellSectionController)section).NavigationRequested += (_, args) => args.Task = Task.FromResult(true);
            if (Shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                content.GetOrCreateContent();
            var pages = new List<Page> { Shell };
            if (Shell.CurrentPage != null)
                pages.Add(Shell.CurrentPage);
            pages.AddRange(PopupNavigation.Instance.PopupStack);
            foreach (var page in pages.ToList())
            {
                if (page is TabbedPage tabs)
                    pages.AddRange(tabs.Children);
            }
            foreach (var page in pages)
            {
                if (!(bool)IsPlatformEnabled.GetValue(page))
                {
                    // A phone's renderer sizes each page to the real screen and lays it out again
                    // when the size changes. Here a page is enabled by reflection and laid out
                    // once, at a fixed 360 by 720, the first time it is shown; the Shell itself
                    // gets no layout.
                    IsPlatformEnabled.SetValue(page, true);
                    if (page != Shell)
                        page.Layout(new Rectangle(0, 0, 360, 720));
                }
            }
            foreach (var web in pages.SelectMany(Descendants).OfType<WebView>().Where(w => w.Source is UrlWebViewSource))
            {
                if (webViews.Add(web))
                {
                    web.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == WebView.SourceProperty.PropertyName)
                            Load(web);
                    };
                    Load(web);
                }
            }
        }

        /// <summary>
        /// A change of source raises the events a phone's web view raises. Pages that cannot be had
        /// here are shown by their address.
        /// </summary>
        static void Load(WebView web)
        {
            if (!(web.Source is UrlWebViewSource source))
                return;
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, source.Url);
            ((IWebViewController)web).SendNavigating(navigating);
            if (!navigating.Cancel)
                ((IWebViewController)web).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, source.Url, WebNavigationResult.Success));
        }

        static IEnumerable<Element> Descendants(Element element)
        {
            if (element == null)
                yield break;
            yield return element;
            var children = element is TabbedPage tabs ? new Element[] { tabs.CurrentPage } : ((IElementController)element).LogicalChildren.ToArray();
            foreach (var child in children)
                foreach (var descendant in Descendants(child))
                    yield return descendant;
        }

        static bool Visible(Element element)
        {
            for (var e = element; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsVisible)
                    return false;
            return true;
        }

        List<Element> FlyoutEntries() =>
            ((IShellController)Shell).GenerateFlyoutGrouping().SelectMany(g => g).ToList();

        static string Title(Element entry) => entry switch
        {
            BaseShellItem item => item.Title,
            MenuItem menu => menu.Text,
            _ => entry.ToString()
        };

        string Print()
        {
            interactive.Clear();
            var screen = new StringBuilder();
            var page = Shell.CurrentPage;
            var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            string title = page?.Title ?? (page?.Parent is ShellContent ? Shell.CurrentItem?.Title : page?.GetType().Name);
            screen.AppendLine("==== " + title + " ====");
            screen.AppendLine(Shell.FlyoutBehavior == FlyoutBehavior.Disabled ? "menu: (off)"
                : "menu: " + string.Join(" | ", FlyoutEntries().Select(Title)));
            var toolbar = page?.ToolbarItems.ToList() ?? new List<ToolbarItem>();
            if (page is TabbedPage tabs)
                screen.AppendLine("tabs: " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? "[" + c.Title + "]" : c.Title)));
            foreach (var item in toolbar)
                screen.AppendLine(Number(item, popup == null) + "toolbar " + (item.Text ?? (item.IconImageSource as FileImageSource)?.File));
            PrintElement(page is TabbedPage t ? t.CurrentPage : page, screen, 0, popup == null);
            if (popup != null)
            {
                screen.AppendLine("---- popup ----");
                PrintElement(popup, screen, 0, true);
            }
            if (openAlert != null)
            {
                var alert = openAlert.Value.Alert;
                screen.AppendLine($"ALERT {alert.Title}: {alert.Message} [" + string.Join("/", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)) + "]");
            }
            if (dialogs.OpenPrompt != null)
                screen.AppendLine($"PROMPT {dialogs.OpenPrompt.Title}: {dialogs.OpenPrompt.Message} [{dialogs.OpenPrompt.Placeholder}, or {dialogs.OpenPrompt.CancelText.ToLower()}]");
            if (dialogs.Loading)
                screen.AppendLine("(loading)");
            return screen.ToString();
        }

        string Number(object element, bool live)
        {
            if (!live)
                return "    ";
            interactive.Add(element);
            return $"[{interactive.Count}] ";
        }

        void PrintElement(Element element, StringBuilder screen, int depth, bool live)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            string line = element switch
            {
                Button b => Number(b, live && b.IsEnabled) + "button " + b.Text + (b.IsEnabled ? "" : " (disabled)"),
                Picker p => Number(p, live) + $"picker {p.Title}: " + string.Join(" | ", p.Items.Select(i => i == (string)p.SelectedItem ? "[" + i + "]" : i)),
                DatePicker d => Number(d, live) + $"date {d.Date:yyyy-MM-dd} ({d.MinimumDate:yyyy-MM-dd} to {d.MaximumDate:yyyy-MM-dd})",
                Switch s => Number(s, live) + "switch " + (s.IsToggled ? "on" : "off"),
                SearchBar s => Number(s, live) + $"search \"{s.Text}\" ({s.Placeholder})",
                WebView w => "web view: " + (w.Source is UrlWebViewSource u ? u.Url : w.Source is HtmlWebViewSource h ? "(page) " + h.Html : "(empty)"),
                Label l => l.Text,
                _ => null
            };
            if (!string.IsNullOrEmpty(line))
                screen.Append(' ', depth).AppendLine(line);
            if (element is WebView || element is Picker || element is SearchBar)
                return;
            foreach (var child in ((IElementController)element).LogicalChildren)
                PrintElement(child, screen, line == null ? depth : depth + 2, live);
        }
    }
}
