// Stand-in for the phone platform (Android): the pieces a Xamarin.Forms platform provides to the
// app, for a console without a phone, emulator or renderer: one UI thread, timers, sizes, system
// resources, the loading indicator and prompts of Acr.UserDialogs, and IClearCookies.
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Acr.UserDialogs;
using BribeLix.Models;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    /// <summary>
    /// The one UI thread: Device.BeginInvokeOnMainThread work, awaits on it and commands run here.
    /// </summary>
    public sealed class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread thread;
        int pending;

        public UiThread()
        {
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        callback(state);
                    }
                    catch (Exception e)
                    {
                        // An exception thrown by posted work is printed and the loop goes on to
                        // the next item, whereas an unhandled exception on Android's main thread
                        // ends the app.
                        Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                    }
                    Interlocked.Decrement(ref pending);
                }
            }) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;
        public bool Idle => Volatile.Read(ref pending) == 0;

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref pending);
            queue.Add((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent)
            {
                d(state);
                return;
            }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(_ =>
            {
                try { d(state); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            }, null);
            done.Wait();
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        public T Invoke<T>(Func<T> work)
        {
            T result = default;
            Send(_ => result = work(), null);
            return result;
        }
    }

    public sealed class PlatformServices : IPlatformServices
    {
        readonly UiThread ui;

        public PlatformServices(UiThread ui) => this.ui = ui;

        public bool IsInvokeRequired => !ui.IsCurrent;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => ui.Post(_ => action(), null);
        public Ticker CreateTicker() => new PhoneTicker(ui);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Large => 22, _ => 14
        };
        /// <summary>
        /// Every color name gives Color.Default here, rather than the platform's named color.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;
        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            await new HttpClient().GetStreamAsync(uri, cancellationToken);
        /// <summary>
        /// This throws for any call, whereas Android hands Xamarin.Forms an isolated storage file
        /// for the app.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => Console.WriteLine("(opens " + uri + ")");
        public void QuitApplication() => Environment.Exit(0);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => ui.Post(__ =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }, null), null, interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// A rough size for text and controls, as a renderer would measure them.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? "";
            // The size is not measured from a font: the width is 8 per character, at least 40 and
            // at most the constraint (360 when unbounded), and the height is always 40. "Hello" (5
            // characters) gives 40 by 40, and a 20-character label gives 160 by 40.
            double width = Math.Min(double.IsInfinity(widthConstraint) ? 360 : widthConstraint, Math.Max(40, text.Length * 8));
            return new SizeRequest(new Size(width, 40));
        }
    }

    sealed class PhoneTicker : Ticker
    {
        readonly UiThread ui;
        Timer timer;

        public PhoneTicker(UiThread ui) => this.ui = ui;

        protected override void EnableTimer() =>
            timer = new Timer(_ => ui.Post(__ => SendSignals(), null), null, 0, 16);

        protected override void DisableTimer() => timer?.Dispose();
    }

    sealed class PhoneInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 2160);
        public override Size ScaledScreenSize => new Size(360, 720);
        public override double ScalingFactor => 3;
    }

    sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// The stand-in web view's cookies. No page here sets one, so clearing them starts the next
    /// sign-in from an empty jar, as on a phone after the login page cleared its cookies.
    /// </summary>
    public sealed class ClearCookies : IClearCookies
    {
        public static CookieContainer Cookies { get; private set; } = new CookieContainer();

        public void Clear() => Cookies = new CookieContainer();
    }

    /// <summary>
    /// The loading indicator and the prompt; a prompt waits for the next input line.
    /// </summary>
    public sealed class Dialogs : IUserDialogs
    {
        public bool Loading { get; private set; }
        public PromptConfig OpenPrompt { get; set; }

        public void ShowLoading(string title = null) => Loading = true;
        public void HideLoading() => Loading = false;
        public void Prompt(PromptConfig config) => OpenPrompt = config;
    }
}
