/*
 * Runs a full-screen, topmost WebView2 window on every monitor, either as a screensaver (first
 * argument starting with /s) or as an interactive configuration view, and returns at once for /p.
 * Main builds one form per screen, then a 250 ms poll timer watches ESC, mouse travel and held
 * keys to decide when to exit. The shared _authMode flag, set from page title and address changes,
 * makes that timer stop treating input as an exit signal. MultiFormContext keeps the message loop
 * running until the last form closes, and diagnostics go to a log file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace TacticalDisplay
{
    static class Program
    {
        /// <summary>
        /// True only when the first argument starts with /s; it turns on exit-on-input and cursor
        /// hiding, and skips the update check.
        /// </summary>
        static bool _saverMode;
        /// <summary>
        /// Baseline for the mouse-travel test; it is reset on every tick while in auth mode, so
        /// moves made during log-in do not trigger an exit afterwards.
        /// </summary>
        static Point _startPos;
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        static readonly IntPtr PER_MONITOR_AWARE_V2 = new IntPtr(-4);
        [DllImport("shcore.dll")] static extern int SetProcessDpiAwareness(int value);
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        /// <summary>
        /// Tries the newest DPI API first and falls back to older ones, each wrapped in try because
        /// older Windows versions lack the entry points; the first call that does not throw ends
        /// the chain.
        /// </summary>
        static void EnableHiDpi()
        {
            try { if (SetProcessDpiAwarenessContext(PER_MONITOR_AWARE_V2)) return; } catch { }
            try { SetProcessDpiAwareness(2); return; } catch { }
            try { SetProcessDPIAware(); } catch { }
        }

        static void Log(string msg)
        {
            // Errors are swallowed so logging can never stop the saver; the timestamp has
            // milliseconds but no date.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "tactical-scr.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\r\n"); } catch { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Bootstrap.Init();
            EnableHiDpi();
            string mode = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
            // Preview requests return before any window or handler is created.
            if (mode.StartsWith("/p")) return; // preview bounce
            _saverMode = mode.StartsWith("/s");
            Log("start mode=" + (mode == "" ? "(none)" : mode));

            // These handlers only log; they do not keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Log("unhandled: " + e.ExceptionObject); };
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Log("thread exception: " + e.Exception); };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var forms = new List<Form>();
            foreach (var screen in Screen.AllScreens) forms.Add(CreateForm(screen));
            Log("forms created: " + forms.Count);
            // The baseline is taken after all forms are shown, so the initial cursor position does
            // not count as movement.
            _startPos = Cursor.Position;

            var poll = new Timer();
            poll.Interval = 250;
            // Ticks since start: input is ignored for 8 ticks × 250 ms = 2 seconds.
            int settle = 0;
            poll.Tick += delegate
            {
                settle++;
                if (settle < 8) return; // let windows/webviews fully come up
                // The 0x8000 bit of GetAsyncKeyState means the key is down now; ESC exits in every
                // mode, including auth and config.
                if ((GetAsyncKeyState(0x1B) & 0x8000) != 0) { Log("exit: ESC"); Application.Exit(); return; }
                if (_authMode) { _startPos = Cursor.Position; return; } // log-in mode: keystrokes go to the website, mouse moves are yours
                if (!_saverMode) return; // config mode: mouse move / click / typing stay free
                Point p = Cursor.Position;
                // Movement of more than 20 pixels on either axis exits; for example, 21 pixels
                // right exits while 20 does not.
                if (Math.Abs(p.X - _startPos.X) > 20 || Math.Abs(p.Y - _startPos.Y) > 20) { Log("exit: mouse"); Application.Exit(); return; }
                // Scans virtual-key codes 1 to 254, which include the mouse buttons, so a held
                // button or any key other than ESC and the two skipped arrows ends the saver.
                for (int k = 1; k < 255; k++)
                {
                    if (k == 0x1B) continue;
                    if (k == 0x25 || k == 0x27) continue; // arrow keys: website nav
                    if ((GetAsyncKeyState(k) & 0x8000) != 0) { Log("exit: key 0x" + k.ToString("X2")); Application.Exit(); return; }
                }
            };
            poll.Start();

            // update nudge after window load
            if (!_saverMode)
            {
                // One-shot: the first tick stops the timer, so the check runs once, 9 seconds
                // after start.
                var upChk = new Timer { Interval = 9000 };
                upChk.Tick += delegate { upChk.Stop(); UpdateManager.CheckAsync(false, null); };
                upChk.Start();
            }

            // Blocks until MultiFormContext calls ExitThread or Application.Exit is called.
            Application.Run(new MultiFormContext(forms));
        }

        /// <summary>
        /// The WebView setup runs in the Load handler, which fires on Show; because it is async,
        /// Load returns at the first await and the form appears black until navigation finishes.
        /// </summary>
        static Form CreateForm(Screen screen)
        {
            var form = new Form();
            form.FormBorderStyle = FormBorderStyle.None;
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = screen.Bounds;
            form.TopMost = true;
            form.BackColor = Color.Black;
            form.ShowInTaskbar = false;

            var wv = new WebView2();
            wv.Dock = DockStyle.Fill;
            wv.DefaultBackgroundColor = Color.Black;
            form.Controls.Add(wv);

            form.Load += async delegate
            {
                try
                {
                    Log("webview init begin");
                    // All forms use the same per-user data folder and identical options for their
                    // separate environments.
                    string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TacticalDisplayScr");
                    var opts = new CoreWebView2EnvironmentOptions(null, null, null, false);
                    // if the system has no proxy configured, tell Chromium to go direct too
                    if (!SystemHasProxy())
                    {
                        opts.AdditionalBrowserArguments = "--no-proxy-server";
                        Log("no system proxy configured - using --no-proxy-server");
                    }
                    var env = await CoreWebView2Environment.CreateAsync(null, userData, opts);
                    Log("environment created");
                    await wv.EnsureCoreWebView2Async(env);
                    Log("core webview ready");

                    string ownFolder = Path.GetDirectoryName(Application.ExecutablePath);
                    // Maps the executable's folder to this host name; UpdateAuthMode uses the same
                    // name to recognise the app's own pages.
                    wv.CoreWebView2.SetVirtualHostNameToFolderMapping("tactical.local", ownFolder, CoreWebView2HostResourceAccessKind.Allow);
                    // log-in mode detection: watch the document title and the source URL and switch
                    // the screensaver into an interactive state
                    wv.CoreWebView2.DocumentTitleChanged += (s, e) => UpdateAuthMode(wv);
                    wv.CoreWebView2.SourceChanged += (s, e) => UpdateAuthMode(wv);
                    wv.CoreWebView2.NewWindowRequested += (s, e) =>
                    {
                        // Handled = true suppresses every popup window; only absolute http/https
                        // targets are passed to Process.Start, other schemes are dropped, and
                        // launch failures are ignored.
                        e.Handled = true;
                        try
                        {
                            Uri target;
                            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target)
                                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                                Process.Start(target.AbsoluteUri);
                        }
                        catch { }
                    };
                    wv.CoreWebView2.PermissionRequested += (s, e) =>
                    {
                        // Only geolocation is granted here; every other permission kind keeps its
                        // default state.
                        if (e.PermissionKind == CoreWebView2PermissionKind.Geolocation) e.State = CoreWebView2PermissionState.Allow;
                    };

                    Action inject = null;
                    inject = delegate
                    {
                        string json = PcSpec.Json;
                        // Does nothing until PcSpec has JSON and the core exists; the JSON is
                        // spliced into the script text as is.
                        if (json == null || wv.CoreWebView2 == null) return;
                        try { wv.CoreWebView2.ExecuteScriptAsync("window.__PCSPEC=" + json + ";window.dispatchEvent(new Event('pcspec'));"); } catch { }
                    };
                    // Re-injects after every completed navigation, so reloaded pages get the data
                    // again.
                    wv.CoreWebView2.NavigationCompleted += delegate { inject(); };
                    // BeginInvoke posts inject to the WebView's UI thread, whatever thread raises
                    // Ready.
                    PcSpec.Ready += delegate { try { wv.BeginInvoke(inject); } catch { } };
                    PcSpec.BeginGather();
                    // Re-gathers every 300000 ms (5 minutes); each form starts its own timer and
                    // gather, so two screens start two gathers.
                    var specTimer = new Timer { Interval = 300000 };
                    specTimer.Tick += delegate { PcSpec.BeginGather(); };
                    specTimer.Start();

                    // The tick count makes each launch's address distinct; the user and machine
                    // names are escaped as query values.
                    wv.CoreWebView2.Navigate("https://web.screensaver-host.example/index.html?v=" + DateTime.UtcNow.Ticks
                        + "&user=" + Uri.EscapeDataString(Environment.UserName) + "&host=" + Uri.EscapeDataString(Environment.MachineName));
                    Log("navigated");
                }
                catch (Exception ex)
                {
                    Log("webview init failed: " + ex);
                    // A failure on any screen exits the whole application, not just that form.
                    MessageBox.Show("WebView2 init failed: " + ex.Message, "Tactical Display");
                    Application.Exit();
                }
            };

            // Hidden once, not once per screen, so the one Cursor.Show() of log-in mode brings it back.
            if (_saverMode && screen.Primary) Cursor.Hide();
            form.Show();
            return form;
        }

        /// <summary>
        /// Written by UpdateAuthMode from WebView events and read by the poll timer.
        /// </summary>
        static volatile bool _authMode;
        static bool SystemHasProxy()
        {
            try
            {
                using (var ie = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (ie == null) return false;
                    object enable = ie.GetValue("ProxyEnable");
                    object pac = ie.GetValue("AutoConfigURL");
                    // A proxy counts as configured when ProxyEnable is 1 or AutoConfigURL is a
                    // non-empty string; a missing key or read error gives false, which leads to
                    // --no-proxy-server.
                    return (enable != null && Convert.ToInt32(enable) == 1) || (pac is string && pac.ToString().Length > 0);
                }
            }
            catch { return false; }
        }

        static void UpdateAuthMode(WebView2 wv)
        {
            try
            {
                string title = wv.CoreWebView2.DocumentTitle ?? "";
                string src = wv.CoreWebView2.Source ?? "";
                // A source on any host other than tactical.local sets auth true even without the
                // title marker, and the title marker sets it true even on local pages.
                bool auth = title.Contains("[LINK") || src.IndexOf("tactical.local", StringComparison.OrdinalIgnoreCase) < 0;
                if (auth != _authMode)
                {
                    _authMode = auth;
                    Log("authMode=" + auth + " title=\"" + title + "\"");
                    // The cursor is toggled only when the flag changes, so each Show pairs with
                    // the single Hide from CreateForm.
                    if (_saverMode) { if (auth) Cursor.Show(); else Cursor.Hide(); }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Counts open forms and ends the message loop when the count reaches zero.
    /// </summary>
    class MultiFormContext : ApplicationContext
    {
        int _open;
        public MultiFormContext(List<Form> forms)
        {
            _open = forms.Count;
            foreach (var f in forms)
                f.FormClosed += delegate(object s, FormClosedEventArgs e)
                {
                    try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "tactical-scr.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " form closed: " + e.CloseReason + "\r\n"); } catch { }
                    // ExitThread runs only when the last form closes, so closing one screen's form
                    // leaves the others running.
                    if (--_open == 0) ExitThread();
                };
        }
    }
}
