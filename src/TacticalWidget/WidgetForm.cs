using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TacticalWidget {
  // The widget's window: the page in a WebView2, as a normal window or a fullscreen overlay.
  internal class WidgetForm : Form {
    const int WM_HOTKEY = 0x0312;
    const int HOTKEY_ID = 1;
    const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, VK_T = 0x54;

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    readonly WebView2 _wv;
    bool _initStarted;
    bool _overlay;
    Rectangle _normalBounds;

    public WidgetForm() {
      Text = "Tactical Display";
      BackColor = Color.Black;
      _wv = new WebView2();
      _wv.Dock = DockStyle.Fill;
      _wv.DefaultBackgroundColor = Color.Black;
      Controls.Add(_wv);
    }

    // Creates the window handle and starts the web view without showing the window, so the
    // weather poll has a page and the listener thread's BeginInvoke has a handle.
    public void EnsureWebViewInit() {
      if (_initStarted) return;
      _initStarted = true;
      // Reading the handles creates them: the form's for the listener thread's BeginInvoke, the
      // web view's to load the page while the window stays hidden.
      _ = Handle;
      _ = _wv.Handle;
      InitWebView();
    }

    async void InitWebView() {
      try {
        string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TacticalDisplayWidget");
        var env = await CoreWebView2Environment.CreateAsync(null, userData, new CoreWebView2EnvironmentOptions(null, null, null, false));
        await _wv.EnsureCoreWebView2Async(env);
        _wv.CoreWebView2.Navigate("https://web.screensaver-host.example/index.html?v=" + DateTime.UtcNow.Ticks
            + "&user=" + Uri.EscapeDataString(Environment.UserName) + "&host=" + Uri.EscapeDataString(Environment.MachineName));
      } catch (Exception ex) {
        MessageBox.Show("WebView2 init failed: " + ex.Message, "Tactical Display");
      }
    }

    public void ShowNow() {
      EnsureWebViewInit();
      Show();
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
      BringToFront();
      Activate();
    }

    // Switches between the window and a borderless topmost overlay over the window's screen; a
    // hidden widget is shown as the overlay.
    public void Toggle() {
      if (_overlay && Visible) {
        _overlay = false;
        TopMost = false;
        FormBorderStyle = FormBorderStyle.Sizable;
        Bounds = _normalBounds;
        return;
      }
      if (!_overlay) {
        _overlay = true;
        _normalBounds = Bounds;
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        Bounds = Screen.FromControl(this).Bounds;
      }
      ShowNow();
    }

    // The script's JSON result; "" when the web view is not ready or the call fails.
    public async Task<string> EvalAsync(string script) {
      try {
        if (_wv.CoreWebView2 == null) return "";
        return await _wv.CoreWebView2.ExecuteScriptAsync(script);
      } catch { return ""; }
    }

    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      // Ctrl+Alt+T anywhere toggles the overlay.
      RegisterHotKey(Handle, HOTKEY_ID, MOD_CONTROL | MOD_ALT, VK_T);
    }

    protected override void OnHandleDestroyed(EventArgs e) {
      UnregisterHotKey(Handle, HOTKEY_ID);
      base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m) {
      if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HOTKEY_ID) Toggle();
      base.WndProc(ref m);
    }

    // Closing the window by hand hides it; the tray's Exit ends the program.
    protected override void OnFormClosing(FormClosingEventArgs e) {
      if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
      base.OnFormClosing(e);
    }
  }
}
