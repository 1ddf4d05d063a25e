// The link Clutch Tweaks Setup is downloaded from and the app's name.
internal static class Cfg
{
    /// <summary>
    /// DirectLink rewrites the dl=0 here to dl=1 before downloading.
    /// </summary>
    public const string Url = "https://www.dropbox.com/scl/fo/EXAMPLE_FOLDER_ID/EXAMPLE_FILE_ID?rlkey=YOUR_RLKEY&dl=0";
    public const string App = "Clutch Tweaks";
}
