using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

// The update check of both programs. The update source is a plain text file: the newest version
// on its first line, the download page's http or https address on its second.
internal static class UpdateManager
{
    const string Title = "Tactical Display";
    const string DefaultSource = "https://web.screensaver-host.example/version.txt";

    /// <summary>
    /// Asks whether to open the download page; only a test replaces it.
    /// </summary>
    internal static Func<IWin32Window, string, bool> Ask = delegate(IWin32Window owner, string text)
    {
        return MessageBox.Show(owner, text, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
    };

    static bool _asking;

    public static async Task CheckAsync(bool manual, IWin32Window owner)
    {
        Version current = typeof(UpdateManager).Assembly.GetName().Version;
        Version newest;
        Uri page;
        try
        {
            // TACTICAL_UPDATE_URL, when set, replaces the default source.
            string source = Environment.GetEnvironmentVariable("TACTICAL_UPDATE_URL");
            if (string.IsNullOrEmpty(source)) source = DefaultSource;
            // The download runs on a pool thread; the rest continues on the caller's (UI) thread.
            string text = await Task.Run(delegate { using (var wc = new WebClient()) return wc.DownloadString(source); });
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2 || !Version.TryParse(lines[0].Trim(), out newest)
                || !Uri.TryCreate(lines[1].Trim(), UriKind.Absolute, out page)
                || (page.Scheme != Uri.UriSchemeHttp && page.Scheme != Uri.UriSchemeHttps))
                throw new FormatException("the update source is malformed");
        }
        catch (Exception ex)
        {
            if (manual) MessageBox.Show(owner, "The update check failed: " + ex.Message, Title);
            return;
        }

        if (newest <= current)
        {
            if (manual) MessageBox.Show(owner, Title + " " + current + " is up to date.", Title);
            return;
        }
        // A check that comes while another is still asking does not ask again.
        if (_asking) return;
        _asking = true;
        try
        {
            if (Ask(owner, Title + " " + newest + " is available (this is " + current + "). Open the download page?"))
                Process.Start(page.AbsoluteUri);
        }
        catch { }
        finally { _asking = false; }
    }
}
