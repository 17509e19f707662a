// Stand-in for the WebView2 package (Microsoft.Web.WebView2.Core and .WinForms), which runs only
// on Windows. It renders no page: the control paints its background colour and, in plain text, the
// address it was sent to and the last script it was handed. Only the members that the two programs
// call are here, with the real package's signatures, plus TestAnswer and Scripts for the tests.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// The WebView2 options constructor keeps only the browser arguments in this stub; the
    /// language, target version and single sign-on arguments are dropped, whereas WebView2 exposes
    /// each of them as a property.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub ignores all three arguments and never fails, whereas WebView2 uses the user
        /// data folder and throws when no WebView2 runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public string Uri { get; private set; }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        /// <summary>What ExecuteScriptAsync answers; null answers "null", as WebView2 does for
        /// undefined. Only a test sets it.</summary>
        public static string TestAnswer;

        readonly Control _view;
        internal CoreWebView2(Control view) { _view = view; }

        /// <summary>Every script handed to ExecuteScriptAsync, oldest first.</summary>
        public List<string> Scripts { get; } = new List<string>();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get { return ""; } }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67 // there is no page to open a window or ask for a permission
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 67

        /// <summary>
        /// This stub maps nothing, whereas WebView2 afterwards serves files from the folder under
        /// that host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        public void Navigate(string uri)
        {
            Source = uri;
            _view.Invalidate();
            _view.BeginInvoke(new Action(delegate
            {
                SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
                DocumentTitleChanged?.Invoke(this, null);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
            }));
        }

        /// <summary>
        /// This stub never runs the script and answers TestAnswer whatever was sent, whereas
        /// WebView2 returns the script's own result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            _view.Invalidate();
            return Task.FromResult(TestAnswer ?? "null");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        Color _background = Color.White;

        public WebView2() { ResizeRedraw = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor
        {
            get { return _background; }
            set { _background = value; Invalidate(); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(_background);
            if (CoreWebView2 == null) return;
            List<string> scripts = CoreWebView2.Scripts;
            string text = CoreWebView2.Source + "\n\n" + (scripts.Count > 0 ? scripts[scripts.Count - 1] : "");
            e.Graphics.DrawString(text, Font, Brushes.LightGray, ClientRectangle);
        }
    }
}
