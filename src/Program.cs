using System;
using System.Windows.Forms;

// A tiny one-time setup tool. Clutch Tweaks Setup downloads the full Clutch
// Tweaks Setup from a direct-download link, then hands over. The link hops
// through Dropbox, which needs a modern TLS, so we force TLS 1.2 or newer.
internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}
