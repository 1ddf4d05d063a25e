/*
 * Runs the setup window and a background download that fetches the installer, checks it and
 * launches it. The constructor builds a fixed layout and calls StartDownload once the window is
 * shown; StartDownload resets the labels and runs Download on a new background thread. Download
 * streams the file to a temp path, unpacks it if it is a zip, rejects anything that is not a large
 * enough executable, then starts it and closes the window. The worker touches controls only
 * through UI, and the two flags link the threads: cancel stops the worker, and failed turns the
 * button into a retry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;

// The simple 4-step window: downloading, preparing, launching, done.
internal class SetupForm : Form
{
    private readonly Label heading;
    private readonly Label subheading;
    private readonly Label status;
    private readonly ProgressBar bar;
    private readonly Button action;
    /// <summary>
    /// Set only inside a UI callback and read in the button handler, so it is only touched on the
    /// UI thread.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Volatile because the UI thread sets it (button, closing) while the worker thread polls it in
    /// its read loop.
    /// </summary>
    private volatile bool cancel;

    public SetupForm()
    {
        Text = "Clutch Tweaks Setup";
        ClientSize = new Size(497, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        Font = SystemFonts.MessageBoxFont;
        BackColor = SystemColors.Control;

        // The app's own icon, at the size Windows would show on the desktop,
        // so the window looks and feels like a real install window.
        Icon appIcon = null;
        // If the icon can't be read, the window keeps the default icon and the header gets no
        // picture, since the check below sees null.
        try { appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); Icon = appIcon; } catch { }

        // White heading panel with the title, like the classic installer.
        var header = new Panel { Location = new Point(0, 0), Size = new Size(497, 58), BackColor = Color.White };
        heading = new Label();
        heading.Text = "Downloading Clutch Tweaks";
        heading.Font = new Font(Font, FontStyle.Bold);
        heading.Location = new Point(14, 10);
        heading.AutoSize = true;
        subheading = new Label();
        subheading.Text = "Please wait while the latest version of Clutch Tweaks is downloaded.";
        subheading.Location = new Point(24, 30);
        subheading.AutoSize = true;
        header.Controls.Add(heading);
        header.Controls.Add(subheading);
        if (appIcon != null)
        {
            var icon = new PictureBox { Size = new Size(40, 40), Location = new Point(445, 9), SizeMode = PictureBoxSizeMode.Zoom };
            // Takes the 48-pixel image from the icon; Zoom scales it down into the 40 by 40 box.
            try { icon.Image = new Icon(appIcon, 48, 48).ToBitmap(); } catch { }
            header.Controls.Add(icon);
        }

        var divider = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(0, 58), Size = new Size(497, 2) };

        // Sentence-style lines that don't change width as they update, so the
        // layout never wobbles while downloading.
        status = new Label();
        status.Text = "Connecting...";
        status.Location = new Point(24, 92);
        status.Size = new Size(450, 40);

        // Indeterminate while connecting, then shows real progress.
        bar = new ProgressBar();
        bar.Location = new Point(24, 136);
        bar.Size = new Size(450, 18);
        bar.Style = ProgressBarStyle.Marquee;
        bar.MarqueeAnimationSpeed = 30;

        var note = new Label { Text = "When the download finishes, Clutch Tweaks Setup opens so you can choose where to install it.", Location = new Point(24, 170), Size = new Size(450, 36), ForeColor = SystemColors.GrayText };

        // "Title | divider | Cancel" along the bottom, like the classic
        // installers, with the cancel action on the right.
        var foot = new Label { Text = "Clutch Tweaks Setup", ForeColor = SystemColors.GrayText, AutoSize = true, Location = new Point(8, 304) };
        var footLine = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(84, 311), Size = new Size(405, 2) };
        action = new Button();
        action.Text = "Cancel";
        action.Size = new Size(75, 23);
        action.Location = new Point(410, 326);
        action.UseVisualStyleBackColor = true;
        // One button serves two roles: after a failure it restarts the download, otherwise it sets
        // cancel so the worker stops, and closes the window.
        action.Click += (s, e) => { if (failed) StartDownload(); else { cancel = true; Close(); } };
        // Makes Esc act as a click on the same button, so Esc also retries after a failure.
        CancelButton = action;

        Controls.AddRange(new Control[] { header, divider, status, bar, note, foot, footLine, action });
        // Keeps the footer title drawn above the etched line that starts beside it, in case the
        // auto-sized text reaches past x 84.
        foot.BringToFront();
        // Starting on Shown rather than in the constructor means the window handle exists before
        // the worker calls BeginInvoke.
        Shown += (s, e) => StartDownload();
        // Closing by any route, such as the title-bar X, also tells the worker to stop at its next
        // read.
        FormClosing += (s, e) => { cancel = true; };
    }

    /// <summary>
    /// Queues the action onto the UI thread without waiting; once the form is disposed the call is
    /// skipped, and any exception from BeginInvoke is swallowed.
    /// </summary>
    private void UI(Action a)
    {
        try { if (!IsDisposed) BeginInvoke(a); } catch { }
    }

    /// <summary>
    /// Resets every label and flag a failed attempt changed, then starts a new background worker;
    /// each attempt writes to its own temp file.
    /// </summary>
    private void StartDownload()
    {
        failed = false;
        cancel = false;
        action.Text = "Cancel";
        heading.Text = "Downloading Clutch Tweaks";
        subheading.Text = "Please wait while the latest version of Clutch Tweaks is downloaded.";
        status.Text = "Connecting...";
        bar.Style = ProgressBarStyle.Marquee;
        new Thread(Download) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Turns a Dropbox share link into a direct download: "...?rlkey=x&amp;dl=0" becomes
    /// "...&amp;dl=1", and a link with neither flag gets "dl=1" appended with "?" or "&amp;". Other
    /// links pass through unchanged.
    /// </summary>
    private static string DirectLink(string url)
    {
        if (url.Contains("dropbox.com"))
        {
            if (url.Contains("dl=0")) return url.Replace("dl=0", "dl=1");
            if (!url.Contains("dl=1")) return url + (url.Contains("?") ? "&" : "?") + "dl=1";
        }
        return url;
    }

    private void Download()
    {
        // Builds a name like "ClutchTweaks-Setup-" plus the first 8 hex digits of a new GUID plus
        // ".exe" in the temp folder, so repeated attempts don't reuse a file.
        string path = Path.Combine(Path.GetTempPath(), Cfg.App.Replace(" ", "") + "-Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
        try
        {
            // The link is Dropbox, which requires TLS 1.2; older .NET doesn't
            // negotiate it by default. Ask for TLS 1.3 and 1.2.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

            // An environment variable, when set, replaces the configured link; it still goes
            // through DirectLink.
            var req = (HttpWebRequest)WebRequest.Create(DirectLink(Environment.GetEnvironmentVariable("CLUTCH_TINY_TEST_URL") ?? Cfg.Url));
            req.UserAgent = "SoltaVanSetup/1.0";
            req.AllowAutoRedirect = true;
            req.MaximumAutomaticRedirections = 10;
            // Waits 30 seconds for the response and 60 seconds for each read before failing with a
            // WebException.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var input = resp.GetResponseStream())
            using (var output = File.Create(path))
            {
                // ContentLength is -1 when the server gives no length; then the bar stays in
                // marquee mode and the text omits the total.
                long total = resp.ContentLength;
                if (total > 0) UI(() => { bar.Style = ProgressBarStyle.Continuous; bar.Maximum = 1000; });
                long got = 0;
                byte[] buffer = new byte[81920];
                var sw = Stopwatch.StartNew();
                long lastUi = 0;
                int n;
                // A read of 0 bytes ends the loop.
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The cancel check runs only after a read returns, so cancelling takes effect
                    // on the next chunk.
                    if (cancel) throw new OperationCanceledException();
                    output.Write(buffer, 0, n);
                    got += n;
                    // Limits UI updates to about one per 150 ms, so fast downloads don't flood the
                    // message queue.
                    if (sw.ElapsedMilliseconds - lastUi > 150)
                    {
                        lastUi = sw.ElapsedMilliseconds;
                        // For example, 12 MB after 4 seconds gives 3.0 MB/s. The 0.1-second floor
                        // keeps the first update from dividing by almost nothing.
                        double mbps = got / 1048576.0 / Math.Max(0.1, sw.Elapsed.TotalSeconds);
                        string text = total > 0
                            ? string.Format("Downloading: {0:0} MB of {1:0} MB  ({2:0.0} MB/s)", got / 1048576.0, total / 1048576.0, mbps)
                            : string.Format("Downloading: {0:0} MB  ({1:0.0} MB/s)", got / 1048576.0, mbps);
                        // Progress is in tenths of a percent: 30 MB of 60 MB gives 500 of 1000.
                        // Min keeps it at 1000 if more bytes arrive than the stated length.
                        int val = total > 0 ? (int)Math.Min(1000, got * 1000 / total) : 0;
                        // text and val are declared inside the loop body, so each queued callback
                        // keeps its own values.
                        UI(() => { status.Text = text; if (total > 0) bar.Value = val; });
                    }
                }
            }

            // The download is a zip that wraps the real installer; unpack the
            // installer and run that. A bare .exe download is run as-is.
            bool isZip;
            // Checks that the file starts with the zip signature bytes "PK"; files of 2 bytes or
            // fewer count as not a zip.
            using (var s = File.OpenRead(path)) isZip = s.Length > 2 && s.ReadByte() == 0x50 && s.ReadByte() == 0x4B;
            if (isZip)
            {
                UI(() => { status.Text = "Unpacking..."; });
                // The unpacked installer goes beside the zip with ".exe" appended, which is why
                // the error path also deletes path + ".exe".
                string inner = path + ".exe";
                using (var zip = ZipFile.OpenRead(path))
                {
                    ZipArchiveEntry best = null;
                    // Among all entries ending in .exe in any folder, the largest is taken as the
                    // installer.
                    foreach (var entry in zip.Entries)
                        if (entry.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            if (best == null || entry.Length > best.Length) best = entry;
                    if (best == null) throw new Exception("The download didn't contain the Clutch Tweaks installer. Ask in the Discord for help.");
                    using (var src = best.Open()) using (var dst = File.Create(inner)) src.CopyTo(dst);
                }
                TryDelete(path);
                // From here on, path names the unpacked installer, so the checks and launch below
                // use it.
                path = inner;
            }

            // A real installer is several megabytes. Anything much smaller,
            // or not a Windows program at all, is Dropbox's "too many downloads"
            // page or some other error page.
            var file = new FileInfo(path);
            bool isExe;
            // Windows executables start with "MZ"; with the 5 MB minimum (5,242,880 bytes), this
            // rejects error pages saved in place of the installer.
            using (var s = File.OpenRead(path)) isExe = s.Length > 2 && s.ReadByte() == 0x4D && s.ReadByte() == 0x5A;
            if (!isExe || file.Length < 5 * 1024 * 1024)
                throw new Exception("The download link didn't give the installer file. It may have been moved, or it has hit its daily download limit. Try again later or ask in the Discord.");

            // The bar is filled only when it shows real progress; in marquee mode Value has no
            // visible effect.
            UI(() => { status.Text = "Download complete. Starting Clutch Tweaks Setup..."; if (bar.Style == ProgressBarStyle.Continuous) bar.Value = bar.Maximum; });

            // Test hook: record success instead of launching the installer.
            string test = Environment.GetEnvironmentVariable("CLUTCH_TINY_TEST_OUT");
            if (!string.IsNullOrEmpty(test))
            {
                // Writes "OK " and the byte count, then deletes the file and closes without
                // launching anything.
                File.WriteAllText(test, "OK " + file.Length);
                TryDelete(path);
                UI(() => Close());
                return;
            }

            // Shell execution runs the downloaded file as if it were opened from Explorer; the
            // window then closes and the temp file is left for the installer.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            UI(() => Close());
        }
        catch (OperationCanceledException)
        {
            // A cancel only removes the partial file; the window is already closing, so no message
            // is shown.
            TryDelete(path);
        }
        catch (Exception ex)
        {
            TryDelete(path);
            TryDelete(path + ".exe");
            // Network errors get a friendly message. Other exceptions show their own text,
            // including the messages thrown by the checks above.
            string msg = ex is WebException ? "Couldn't download Clutch Tweaks. Check your internet connection and try again." : ex.Message;
            var web = ex as WebException;
            if (web != null && web.Response is HttpWebResponse)
            {
                int code = (int)((HttpWebResponse)web.Response).StatusCode;
                // HTTP status codes 429 and 460 get the busy message, 404 gets the broken-link
                // message, and any other code is shown as a number.
                msg = code == 429 || code == 460 ? "Too many people are downloading right now. Try again in a little while."
                    : code == 404 ? "The download link isn't working right now. Ask in the Discord for a new link."
                    : "Couldn't download Clutch Tweaks (error " + code + "). Try again in a little while.";
            }
            UI(() =>
            {
                // failed is set here, on the UI thread, so the button's next click retries instead
                // of closing.
                failed = true;
                heading.Text = "Download failed";
                subheading.Text = "Clutch Tweaks could not be downloaded.";
                status.Text = msg;
                bar.Style = ProgressBarStyle.Continuous;
                bar.Value = 0;
                action.Text = "Try again";
            });
        }
    }

    /// <summary>
    /// Deletes the file if it exists and ignores any error, so cleanup never hides the original
    /// failure.
    /// </summary>
    private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
}
