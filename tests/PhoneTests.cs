/*
 * Runs the phone program as a child process against a Python http.server that serves a folder of
 * backend files on a free loopback port, then writes typed lines to its input and checks what it
 * prints. The output lines of every started process go into one shared queue that Expect takes
 * lines from, so a line read by one call is gone for the next. A phone started with no backend yet
 * shows the no-connection alert, and Dispose kills each started process tree.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Xunit;

namespace AlvaNex.Tests;

public class PhoneTests : IDisposable
{
    /// <summary>
    /// Four directories up from the test binaries; the banner file read below is the same file the
    /// backend serves at /values/GetMobileAppBanner.
    /// </summary>
    static readonly string Stubs = AppContext.BaseDirectory + "../../../../stubs/backend";
    static readonly MobileAppInfo Banner = JsonConvert.DeserializeObject<MobileAppInfo>(File.ReadAllText(Stubs + "/values/GetMobileAppBanner"));
    readonly List<Process> processes = new();
    readonly BlockingCollection<string> output = new();
    readonly int port = FreePort();
    Process phone;

    string Backend => "http://127.0.0.1:" + port;
    string MapLoading => "loading " + Backend + "/flood-warnings/map?IsMobileApp=true";

    static int FreePort()
    {
        // Port 0 lets the OS pick an unused port, and the listener is stopped at once so
        // http.server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    Process Start(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true };
        var process = Process.Start(info);
        // Data is null when the stream ends, so it is queued as an empty line and Expect never
        // gets null.
        process.OutputDataReceived += (sender, e) => output.Add(e.Data ?? "");
        process.BeginOutputReadLine();
        processes.Add(process);
        return process;
    }

    void StartBackend(string directory)
    {
        // The -u flag keeps Python from buffering its output, so the Serving HTTP line arrives
        // while the server is already listening.
        Start("python3", $"-u -m http.server {port} --bind 127.0.0.1 --directory {directory}");
        Expect("Serving HTTP");
    }

    void StartPhone() => phone = Start("dotnet", $"{AppContext.BaseDirectory}Phone.dll {Backend}");

    void Type(params string[] lines) => Array.ForEach(lines, phone.StandardInput.WriteLine);

    // Waits until each text has been printed, in any order; returns the lines read.
    List<string> Expect(params string[] texts)
    {
        var lines = new List<string>();
        var missing = texts.ToList();
        while (missing.Count > 0)
        {
            // Fails the test after 30 seconds with no new line; one line can meet several texts,
            // since every missing text it contains is removed.
            Assert.True(output.TryTake(out var line, 30000), "never printed: " + string.Join(", ", missing));
            lines.Add(line);
            missing.RemoveAll(line.Contains);
        }
        return lines;
    }

    public void Dispose() => processes.ForEach(process => { process.Kill(true); process.WaitForExit(); });

    [Fact]
    public void StartLoadsTheMapAndShowsTheBanner()
    {
        StartBackend(Stubs);
        StartPhone();
        Expect("splash: splashscreen.png", MapLoading, "loadingBanner.IsVisible: False", "webView.IsVisible: True",
            "message.IsVisible: True", "message.Text: " + Banner.MessageText);
    }

    [Fact]
    public void NoConnectionRetriesUntilTheBannerComesThenReloadsTheMap()
    {
        StartPhone();
        Expect("alert: No Connection?");
        Type("Retry");
        Expect("alert: No Connection?");
        StartBackend(Stubs);
        Type("Retry");
        Expect("message.Text: " + Banner.MessageText, MapLoading);
    }

    [Fact]
    public void NoConnectionCancelEndsThePromptAndTheAppGoesOn()
    {
        StartPhone();
        Expect("alert: No Connection?");
        // The phone answers help, an unknown command, with its command list, which marks how far
        // to read, so the assertion covers everything printed after the cancel.
        Type("Cancel", "help");
        Assert.DoesNotContain(Expect("commands:"), line => line.StartsWith("alert") || line.StartsWith("message.Text"));
    }

    [Fact]
    public void TapOpensTheBannerLink()
    {
        StartBackend(Stubs);
        StartPhone();
        Expect("message.Text: " + Banner.MessageText);
        Type("tap");
        Expect("open " + Banner.MessageUrl);
    }

    [Fact]
    public void TapWithAnEmptyLinkOpensNothing()
    {
        StartBackend(AppContext.BaseDirectory + "../../../backend");
        StartPhone();
        Expect("message.Text: No link");
        Type("tap", "help");
        Assert.DoesNotContain(Expect("commands:"), line => line.StartsWith("open"));
    }

    [Fact]
    public void ResumeReloadsTheMapButNoOtherPage()
    {
        StartBackend(Stubs);
        StartPhone();
        Expect("webView.IsVisible: True");
        Type("resume");
        Expect(MapLoading);
        // The go prints one loading line for the values URL, so Single shows that the resume after
        // it loaded nothing more.
        Type("go " + Backend + "/values/GetMobileAppBanner", "resume", "help");
        Assert.Single(Expect("commands:"), line => line.StartsWith("loading"));
    }
}
