// Stand-in for the phone and its Xamarin.Forms platform: does the platform's part and no more.
// It prints what the screen shows and reads the user's taps and answers as typed lines.
using System.Reflection;
using AlvaNex;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone;

class Program : IPlatformServices, ISystemResourcesProvider
{
    static readonly HttpClient http = new HttpClient();
    static AlertArguments alert;

    static void Main(string[] args)
    {
        MainPage.BackendUrl = args[0];
        Device.PlatformServices = new Program();
        DependencyService.Register<ISystemResourcesProvider, Program>();
        MessagingCenter.Subscribe<Page, AlertArguments>(new object(), Page.AlertSignalName, (page, a) =>
        {
            alert = a;
            Console.WriteLine($"alert: {a.Title} | {a.Message} | [{a.Accept}] [{a.Cancel}]");
        });

        var app = new App();
        var page = app.MainPage;
        var webView = page.FindByName<WebView>("webView");
        var message = page.FindByName<Label>("message");
        var image = (FileImageSource)((Image)page.FindByName<StackLayout>("loadingBanner").Children[0]).Source;
        Console.WriteLine($"splash: {image.File} ({new FileInfo(Path.Combine(AppContext.BaseDirectory, image.File)).Length} bytes)");
        foreach (var name in new[] { "loadingBanner", "webView", "message" })
        {
            var view = page.FindByName<View>(name);
            view.PropertyChanged += (s, e) => Show(name, view, e.PropertyName);
            Show(name, view, "IsVisible");
        }
        Show("message", message, "Text");
        webView.PropertyChanged += (s, e) => { if (e.PropertyName == "Source") Load(webView); };
        page.IsPlatformEnabled = true;
        app.SendStart();
        Load(webView);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var answered = Interlocked.Exchange(ref alert, null);
            if (answered != null)
                answered.SetResult(line == answered.Accept);
            else if (line == "tap")
                ((TapGestureRecognizer)message.GestureRecognizers[0]).SendTapped(message);
            else if (line == "resume")
                app.SendResume();
            else if (line.StartsWith("go "))
                webView.Source = line.Substring(3);
            else
                Console.WriteLine("commands: tap, resume, go URL");
        }
    }

    static void Show(string name, View view, string property)
    {
        if (property == "IsVisible" || property == "Text")
            Console.WriteLine($"{name}.{property}: {view.GetType().GetProperty(property).GetValue(view)}");
    }

    // The web view's renderer: loads the source and reports the navigation.
    static void Load(WebView webView)
    {
        var url = ((UrlWebViewSource)webView.Source).Url;
        Console.WriteLine($"loading {url}");
        var result = WebNavigationResult.Failure;
        try
        {
            Console.WriteLine($"loaded {url}: {(int)http.GetAsync(url).Result.StatusCode}");
            result = WebNavigationResult.Success;
        }
        catch (Exception e)
        {
            Console.WriteLine($"failed {url}: {e.GetBaseException().Message}");
        }
        ((IWebViewController)webView).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, webView.Source, url, result));
    }

    public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    public void OpenUriAction(Uri uri) => Console.WriteLine($"open {uri}");
    /// <summary>
    /// Runs the action at once on the calling thread in this stub, whereas Xamarin.Forms platforms
    /// queue it to run later on the UI thread.
    /// </summary>
    public void BeginInvokeOnMainThread(Action action) => action();
    public bool IsInvokeRequired => false;
    public OSAppTheme RequestedTheme => OSAppTheme.Light;
    public string RuntimePlatform => "Phone";
    public Ticker CreateTicker() => null;
    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    /// <summary>
    /// Returns the input unchanged in this stub, unlike Xamarin.Forms platforms, which return a
    /// hash of it.
    /// </summary>
    public string GetHash(string input) => input;
    public string GetMD5Hash(string input) => input;
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
    public Color GetNamedColor(string name) => Color.Default;
    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => null;
    public IIsolatedStorageFile GetUserStoreForApplication() => null;
    /// <summary>
    /// Never calls the callback in this stub, while Xamarin.Forms platforms call it each interval
    /// until it returns false.
    /// </summary>
    public void StartTimer(TimeSpan interval, Func<bool> callback) { }
    public void QuitApplication() { }
    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
}
