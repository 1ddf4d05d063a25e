/*
 * Runs the real setup window end to end against a local HttpListener and checks its outcome. Each
 * test first sets `serve` to shape what the server returns. `Run` then puts the target URL in an
 * environment variable, opens the form and waits for it to close, with `WaitFor` and `Click` used
 * while it is open. Success is read from the hook file, whose path the constructor puts in another
 * environment variable: a test expects either "OK <size>" there or no file at all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The settings are process-wide, so one window at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the real SetupForm as Program.Main does, pointed by the link setting
// at an HttpListener on this machine, with the test hook recording success.
public class SetupFormTests : IDisposable
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes; the tests use sizes around this, where FiveMB passes and
    /// FiveMB - 1 is expected to fail as too small.
    /// </summary>
    private const int FiveMB = 5 * 1024 * 1024;
    private readonly HttpListener server = new HttpListener();
    private readonly string site = "http://127.0.0.1:" + FreePort() + "/";
    private readonly string hook = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
    /// <summary>
    /// Volatile so listener pool threads see a delegate swapped in mid-test; until then every
    /// request gets an empty 404.
    /// </summary>
    private volatile Action<HttpListenerContext> serve = c => Reply(c, 404, new byte[0]);

    public SetupFormTests()
    {
        server.Prefixes.Add(site);
        server.Start();
        new Thread(() =>
        {
            // Each request goes to the thread pool so a slow response cannot block the next one;
            // once Dispose closes the server, GetContext throws and the loop ends.
            try { while (true) { var c = server.GetContext(); ThreadPool.QueueUserWorkItem(_ => { try { serve(c); } catch { } }); } }
            catch { }
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("CLUTCH_TINY_TEST_OUT", hook);
    }

    public void Dispose()
    {
        server.Close();
        // File.Delete does not throw when the file is absent, which is the case after failure
        // tests.
        File.Delete(hook);
    }

    [Fact]
    public void BareInstallerIsDownloadedAndStarted()
    {
        serve = c => Reply(c, 200, Exe(FiveMB));
        Run(site + "setup.exe");
        Assert.Equal("OK " + FiveMB, File.ReadAllText(hook));
    }

    [Theory]
    [InlineData("?rlkey=k&dl=0")]
    [InlineData("?rlkey=k")]
    public void ZipFromShareLinkIsAskedAsDl1AndItsLargestExeStarted(string query)
    {
        // The readme is larger than both exes, so picking the largest entry overall would fail;
        // only the 5,242,887-byte ".EXE" entry, despite its upper-case extension, should be
        // started.
        byte[] zip = Zip(new Dictionary<string, byte[]> { { "a/small.exe", Exe(1024) }, { "a/Setup.EXE", Exe(FiveMB + 7) }, { "readme.txt", new byte[FiveMB * 2] } });
        // Only the exact query "?rlkey=k&dl=1" succeeds, so both "dl=0" and a missing dl must be
        // turned into dl=1.
        serve = c => Reply(c, c.Request.Url.Query == "?rlkey=k&dl=1" ? 200 : 404, zip);
        Run(site + "www.dropbox.com/s/setup.zip" + query);
        Assert.Equal("OK " + (FiveMB + 7), File.ReadAllText(hook));
    }

    [Theory]
    [InlineData("page", "didn't give the installer file")]
    [InlineData("small", "didn't give the installer file")]
    [InlineData("zip", "didn't contain the Clutch Tweaks installer")]
    [InlineData("429", "Too many people are downloading")]
    [InlineData("404", "Ask in the Discord for a new link")]
    [InlineData("500", "(error 500)")]
    [InlineData("none", "Check your internet connection")]
    public void EachFailureEndsOnItsOwnMessage(string what, string message)
    {
        // A numeric case name becomes the status, for example "429" gives 429; "page", "small",
        // "zip" and "none" get 200.
        int code, status = int.TryParse(what, out code) ? code : 200;
        byte[] body = what == "page" ? Encoding.ASCII.GetBytes("<html>Too many downloads</html>")
            : what == "small" ? Exe(FiveMB - 1)
            : what == "zip" ? Zip(new Dictionary<string, byte[]> { { "readme.txt", Exe(FiveMB) } })
            : new byte[1];
        serve = c => Reply(c, status, body);
        // "none" points at a fresh port with no listener, so the connection itself fails.
        Run(what == "none" ? "http://127.0.0.1:" + FreePort() + "/" : site + "setup.exe", form =>
        {
            string shown = WaitFor(form, "Try again");
            Assert.Contains("Download failed", shown);
            Assert.Contains(message, shown);
            form.Invoke((Action)form.Close);
        });
        Assert.False(File.Exists(hook));
    }

    [Fact]
    public void TryAgainStartsOver()
    {
        Run(site + "setup.exe", form =>
        {
            WaitFor(form, "Try again");
            // The first attempt got the default 404; swapping before the click makes the retry
            // succeed.
            serve = c => Reply(c, 200, Exe(FiveMB));
            Click(form);
        });
        Assert.Equal("OK " + FiveMB, File.ReadAllText(hook));
    }

    [Fact]
    public void CancelStopsAndCloses()
    {
        var stopped = new ManualResetEventSlim();
        serve = c =>
        {
            // Announces 52,428,800 bytes, which the window shows as "of 50 MB"; 300 writes of 64
            // KiB at 100 ms intervals keep it streaming for about 30 s, and a write throws once
            // the client disconnects, which sets `stopped`.
            c.Response.ContentLength64 = 10 * FiveMB;
            try { for (int i = 0; i < 300; i++) { c.Response.OutputStream.Write(Exe(65536), 0, 65536); Thread.Sleep(100); } }
            catch { stopped.Set(); }
        };
        Run(site + "setup.exe", form =>
        {
            WaitFor(form, "MB of 50 MB");
            Click(form);
        });
        Assert.True(stopped.Wait(10000), "the download went on");
        Assert.False(File.Exists(hook));
    }

    // Opens the window on an STA thread as Program.Main does; 'during' runs
    // while it is open. Returns once the window has closed.
    private static void Run(string url, Action<Form> during = null)
    {
        Environment.SetEnvironmentVariable("CLUTCH_TINY_TEST_URL", url);
        Form form = null;
        var shown = new ManualResetEventSlim();
        // `form` is assigned on the UI thread; `during` reads it only after `shown` is set.
        var ui = new Thread(() => { form = new SetupForm(); form.Shown += (s, e) => shown.Set(); Application.Run(form); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.Wait(30000), "the window did not open");
        if (during != null) during(form);
        Assert.True(ui.Join(30000), "the window did not close");
    }

    // Waits until the window shows the text; returns all the text it shows.
    private static string WaitFor(Form form, string text)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // Control text must be read on the UI thread, hence Invoke; the texts of all nested
            // controls are joined with newlines.
            string shown = (string)form.Invoke((Func<string>)(() => string.Join("\n", All(form).Select(c => c.Text))));
            if (shown.Contains(text)) return shown;
            Assert.True(clock.ElapsedMilliseconds < 30000, "never showed " + text + ":\n" + shown);
            Thread.Sleep(50);
        }
    }

    private static void Click(Form form)
    {
        // Single throws unless the window shows exactly one button at that moment.
        form.Invoke((Action)(() => All(form).OfType<Button>().Single().PerformClick()));
    }

    private static IEnumerable<Control> All(Control parent)
    {
        // Depth-first, each control before its children.
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }

    private static void Reply(HttpListenerContext c, int code, byte[] body)
    {
        c.Response.StatusCode = code;
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
        c.Response.Close();
    }

    private static byte[] Exe(int length)
    {
        var data = new byte[length];
        // "MZ" is the executable header signature; the rest stays zero.
        data[0] = (byte)'M';
        data[1] = (byte)'Z';
        return data;
    }

    private static byte[] Zip(Dictionary<string, byte[]> files)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps `ms` usable after disposing the archive, which writes the central
        // directory before ToArray.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var f in files)
                using (var s = zip.CreateEntry(f.Key).Open()) s.Write(f.Value, 0, f.Value.Length);
        return ms.ToArray();
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; Stop releases it so the HttpListener can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
