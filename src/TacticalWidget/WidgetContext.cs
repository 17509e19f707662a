/*
 * Runs a single-instance tray application that shows live weather as a generated icon and tooltip,
 * and opens a form on request. Main sets DPI awareness and takes a named mutex. A repeat launch
 * only signals the running instance through a named auto-reset event; a first launch runs a
 * WidgetContext on the STA thread. WidgetContext owns the tray icon and several timers. One timer
 * reads pipe-joined weather fields returned by the form's EvalAsync, draws them into a 64x64
 * bitmap, and slows from 8 to 60 seconds after the first success. Another keeps re-applying the
 * registry promotion flag.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TacticalWidget {
  internal static class WidgetProgram {
    /// <summary>
    /// Handle value passed to SetProcessDpiAwarenessContext, the first option EnableHiDpi tries.
    /// </summary>
    static readonly IntPtr PER_MONITOR_AWARE_V2 = new IntPtr(-4);

    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("shcore.dll")] static extern int SetProcessDpiAwareness(int value);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    /// <summary>
    /// Tries three APIs in turn and stops at the first that works; the catch blocks let a missing
    /// DLL or entry point fall through to the next. The second call returns whatever result it
    /// gives, so only an exception reaches the third.
    /// </summary>
    static void EnableHiDpi() {
      try { if (SetProcessDpiAwarenessContext(PER_MONITOR_AWARE_V2)) return; } catch { }
      try { SetProcessDpiAwareness(2); return; } catch { }
      try { SetProcessDPIAware(); } catch { }
    }

    [STAThread]
    static void Main(string[] args) {
      // First-run setup runs before the single-instance check.
      Bootstrap.Init();
      EnableHiDpi();
      // An argument equal to /background, in any position and any case, makes the form start
      // hidden; SetAutoStart writes exactly this flag into the Run value.
      bool background = false;
      for (int i = 0; i < args.Length; i++)
        if (args[i].Equals("/background", StringComparison.OrdinalIgnoreCase)) background = true;
      bool createdNew;
      // createdNew is true only for the process that creates the named mutex; the using keeps it
      // held until Application.Run returns, so later launches see false while this instance lives.
      using (var mutex = new Mutex(true, "TacticalDisplayWidgetMutex", out createdNew)) {
        bool showCreated;
        // Both the first and later processes open the same named event; auto-reset means each Set
        // releases exactly one WaitOne in the listener.
        EventWaitHandle showEvt = new EventWaitHandle(false, EventResetMode.AutoReset,
            "TacticalDisplayWidgetShow", out showCreated);
        if (!createdNew) {
          // already running: signal it to show its widget, then exit
          showEvt.Set();
          return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // showOnStart is the inverse of the background flag, so a plain launch opens the form at
        // once.
        Application.Run(new WidgetContext(showEvt, !background));
      }
    }
  }

  /// <summary>
  /// No main form is passed to the context, so the message loop ends only through Application.Exit
  /// from the Exit menu item.
  /// </summary>
  internal class WidgetContext : ApplicationContext {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "TacticalDisplayWidget";

    readonly NotifyIcon _tray;
    readonly WidgetForm _form;
    System.Windows.Forms.Timer _wxTimer;
    /// <summary>
    /// Set by the first fully parsed weather reading; it makes the switch to the slower poll
    /// interval happen once.
    /// </summary>
    bool _wxGot;
    /// <summary>
    /// Limits the hide/show tray refresh to the first registry change in the process.
    /// </summary>
    bool _promotedOnce;
    /// <summary>
    /// Native HICON currently shown in the tray; zero until the first weather icon, then destroyed
    /// each time it is replaced.
    /// </summary>
    IntPtr _iconHandle = IntPtr.Zero;

    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);

    public WidgetContext(EventWaitHandle showEvt, bool showOnStart) {
      _form = new WidgetForm();

      // second launches signal the background thread, which marshals Show onto the STA thread
      Thread listener = new Thread(delegate() {
        // The loop never exits; the thread is marked background so it does not keep the process
        // alive after Exit. If BeginInvoke throws, that signal is dropped and the loop waits for
        // the next one.
        while (true) {
          showEvt.WaitOne();
          try { _form.BeginInvoke(new MethodInvoker(delegate() { _form.ShowNow(); })); } catch { }
        }
      });
      listener.IsBackground = true;
      listener.Start();

      if (showOnStart) _form.ShowNow(); else _form.EnsureWebViewInit();

      ContextMenuStrip menu = new ContextMenuStrip();
      ToolStripItem openItem = menu.Items.Add("Open Tactical Display");
      openItem.Click += delegate { _form.ShowNow(); };
      ToolStripItem ovlItem = menu.Items.Add("Fullscreen Overlay  (Ctrl+Alt+T)");
      ovlItem.Click += delegate { _form.Toggle(); };
      ToolStripMenuItem auto = new ToolStripMenuItem("Start with Windows");
      auto.Checked = IsAutoStart();
      // The checkmark is re-read from the registry after writing, so it shows the stored state
      // even when SetAutoStart returned early because the Run key was missing.
      auto.Click += delegate { SetAutoStart(!IsAutoStart()); auto.Checked = IsAutoStart(); };
      menu.Items.Add(auto);
      menu.Items.Add(new ToolStripSeparator());
      ToolStripItem exitItem = menu.Items.Add("Exit");
      // _tray is assigned further down the constructor; this handler only runs after a click, when
      // the field is already set.
      exitItem.Click += delegate { _tray.Visible = false; Application.Exit(); };

      _tray = new NotifyIcon();
      try { _tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
      catch { _tray.Icon = SystemIcons.Application; }
      // This text stays until UpdateWeather parses a complete reading.
      _tray.Text = "Tactical Display - loading weather...";
      _tray.ContextMenuStrip = menu;
      _tray.Visible = true;
      _tray.MouseClick += delegate(object s, MouseEventArgs e) {
        if (e.Button == MouseButtons.Left) _form.ShowNow();
      };
      _tray.DoubleClick += delegate { _form.ShowNow(); };

      // Windows defaults new tray icons to the hidden overflow; promote ours so the
      // weather glyph shows on the taskbar. Retry periodically - the first write may
      // land before the shell has created the icon's settings key.
      PromoteTrayIcon();
      // The timer is never stopped, so promotion re-runs every 3 seconds for the whole session;
      // PromoteTrayIcon writes only when IsPromoted is not already 1.
      System.Windows.Forms.Timer promoteTimer = new System.Windows.Forms.Timer();
      promoteTimer.Interval = 3000;
      promoteTimer.Tick += delegate { PromoteTrayIcon(); };
      promoteTimer.Start();

      // Poll live temp/condition from the page's weather block, render an icon
      // + tooltip. Fast first tick (8s) to replace the default icon; 60s afterwards.
      _wxTimer = new System.Windows.Forms.Timer();
      _wxTimer.Interval = 8000;
      _wxTimer.Tick += delegate { UpdateWeather(); };
      _wxTimer.Start();

      // weekly background update check
      System.Windows.Forms.Timer upWeekly = new System.Windows.Forms.Timer();
      // 7 * 24 * 3600 * 1000 = 604,800,000 ms, which still fits in an int; the interval is counted
      // from start-up, so a session shorter than a week never ticks.
      upWeekly.Interval = 7 * 24 * 3600 * 1000;
      upWeekly.Tick += delegate { UpdateManager.CheckAsync(false, null); };
      upWeekly.Start();
      if (!showOnStart) {
        // boot-with-Windows runs silent to the tray; kick one background update
        // check a few seconds in so the user gets the update prompt even if
        // they never open the widget this session.
        System.Windows.Forms.Timer upFirst = new System.Windows.Forms.Timer();
        upFirst.Interval = 25000;
        // Stopping inside its own tick makes this a one-shot 25-second delay; the weekly timer
        // covers later checks.
        upFirst.Tick += delegate { upFirst.Stop(); UpdateManager.CheckAsync(false, null); };
        upFirst.Start();
      }
    }

    /// <summary>
    /// The script returns an empty string when window.__trayWx is absent, otherwise eight fields
    /// joined by '|'. The result may arrive JSON-quoted, so the outer quotes are stripped and
    /// escaped quotes and backslashes restored before splitting. Any early return leaves the
    /// tooltip, the icon and the 8-second interval unchanged.
    /// </summary>
    async void UpdateWeather() {
      string raw = await _form.EvalAsync("(function(){var w=window.__trayWx;if(!w)return '';"
        + "return [w.temp,w.code,(w.isDay?1:0),(w.hi==null?'':w.hi),(w.lo==null?'':w.lo),w.cond,w.city,w.units].join('|');})()");
      if (string.IsNullOrEmpty(raw)) return;
      string s = raw.Trim();
      if (s.Length < 2 || s == "null") return;
      if (s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
      s = s.Replace("\\\"", "\"").Replace("\\\\", "\\");
      if (s.Length == 0) return;
      string[] p = s.Split('|');
      if (p.Length < 8) return;            // no weather loaded yet - keep fallback
      int temp, code, isDay;
      if (!int.TryParse(p[0], out temp)) return;
      // TryParse leaves 0 when code or isDay is not an integer, so a bad code draws the "clear"
      // glyph and a bad flag means night.
      int.TryParse(p[1], out code); int.TryParse(p[2], out isDay);
      string hi = p[3], lo = p[4], cond = p[5], city = p[6], units = p[7];

      // Example: fields 21|3|1|25|14|Overcast|City|C give "City 21°C  H25 L14  Overcast"; the H/L
      // part is added only when both values are present.
      string tip = city + " " + temp + "°" + units;
      if (hi.Length > 0 && lo.Length > 0) tip += "  H" + hi + " L" + lo;
      tip += "  " + cond;
      // NotifyIcon.Text rejects text of 64 characters or more, so the tooltip is cut to 63.
      if (tip.Length > 63) tip = tip.Substring(0, 63);
      _tray.Text = tip;
      SetWeatherIcon(code, temp, isDay == 1);

      if (!_wxGot) { _wxGot = true; _wxTimer.Interval = 60000; }
      PromoteTrayIcon();                   // Windows rewrites icon settings on update/explorer restart
    }

    /// <summary>
    /// GetHicon makes a separate native icon, so the bitmap can be disposed right away. The old
    /// handle is destroyed only after the new icon is assigned, so the tray never shows a freed
    /// handle. Any exception leaves the previous icon in place.
    /// </summary>
    void SetWeatherIcon(int code, int temp, bool isDay) {
      try {
        using (Bitmap bmp = WeatherBitmap(code, temp, isDay)) {
          IntPtr h = bmp.GetHicon();
          _tray.Icon = Icon.FromHandle(h);     // NotifyIcon does not destroy the old one
          if (_iconHandle != IntPtr.Zero) DestroyIcon(_iconHandle);
          _iconHandle = h;
        }
      } catch { }
    }

    // Weather glyph rendered into a 64x64 tray/taskbar icon:
    // glyph in the left portion, big temperature filling the right portion, heavy
    // dark outline under the white digits so it stays legible at 16px.
    static string WxCat(int c) {
      // Examples: 2 gives partly, 45 cloud, 73 snow, 96 storm, 61 rain; 90 or a negative code
      // matches no range and falls through to cloud.
      if (c == 0 || c == 1) return "clear";
      else if (c == 2) return "partly";
      else if (c == 3 || c == 45 || c == 48) return "cloud";
      else if (c >= 71 && c <= 77 || c == 85 || c == 86) return "snow";
      else if (c >= 95) return "storm";
      else if (c >= 51 && c <= 67 || c >= 80 && c <= 82) return "rain";
      else return "cloud";
    }

    static Bitmap WeatherBitmap(int code, int temp, bool isDay) {
      Bitmap bmp = new Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      using (Graphics g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.Transparent);
        // glyph drawn in 48x48 coordinates, mapped to fit the left ~29px of the icon
        System.Drawing.Drawing2D.GraphicsState st = g.Save();
        // With the default prepend order, points are scaled first and then shifted: x' = 0.82x -
        // 4.7, y' = 0.82y + 20.9. The clear-sky sun centre at (24,12) lands at about (15.0, 30.7),
        // and glyph x 41 lands near 29.
        g.TranslateTransform(-4.7f, 20.9f);
        g.ScaleTransform(0.82f, 0.82f);
        DrawGlyph(g, WxCat(code), isDay);
        // Restoring the saved state drops the transform, so the temperature is placed in plain
        // icon pixels: x 28 to 62, y 2 to 62.
        g.Restore(st);
        DrawTempBig(g, temp, new RectangleF(28, 2, 34, 60));
      }
      return bmp;
    }

    /// <summary>
    /// Coordinates are in the 48-unit glyph space; any category not listed, including "cloud",
    /// draws a lone cloud slightly lower than the precipitation clouds.
    /// </summary>
    static void DrawGlyph(Graphics g, string cat, bool isDay) {
      Color cloudFill = Color.FromArgb(184, 194, 204), cloudDark = Color.FromArgb(72, 84, 98);
      if (cat == "clear") {
        if (isDay) DrawSun(g, 24, 12, 7, true); else DrawMoon(g, 24, 12, 7);
      } else if (cat == "partly") {
        if (isDay) DrawSun(g, 17, 9, 5, true); else DrawMoon(g, 17, 9, 5);
        DrawCloud(g, 27, 15, 22, cloudFill, cloudDark);
      } else if (cat == "rain") {
        DrawCloud(g, 24, 10, 24, cloudFill, cloudDark);
        // Three drops at x 17, 24 and 31, each a short stroke from y 21 down to y 26 that slants 2
        // units to the left.
        using (Pen p = new Pen(Color.FromArgb(96, 176, 255), 2f))
          for (int i = 0; i < 3; i++) { int x = 17 + i * 7; g.DrawLine(p, x, 21, x - 2, 26); }
      } else if (cat == "snow") {
        DrawCloud(g, 24, 10, 24, cloudFill, cloudDark);
        using (SolidBrush b = new SolidBrush(Color.White))
          for (int i = 0; i < 3; i++) { int x = 16 + i * 7; g.FillEllipse(b, x, 21, 2.6f, 2.6f); }
      } else if (cat == "storm") {
        DrawCloud(g, 24, 10, 24, cloudFill, cloudDark);
        using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 210, 40)))
          g.FillPolygon(b, new PointF[] { new PointF(25,17), new PointF(19,26), new PointF(23,26), new PointF(20,31), new PointF(29,21), new PointF(24,21) });
      } else {
        DrawCloud(g, 24, 12, 24, cloudFill, cloudDark);
      }
    }

    /// <summary>
    /// Eight rays at 45-degree steps, each running from r+2 to r+5 away from the centre; the rim is
    /// drawn after the fill so it stays visible.
    /// </summary>
    static void DrawSun(Graphics g, float cx, float cy, float r, bool rays) {
      Color c = Color.FromArgb(255, 199, 44);
      if (rays) using (Pen p = new Pen(c, 2f))
        for (int i = 0; i < 8; i++) {
          double a = i * Math.PI / 4;
          g.DrawLine(p, cx + (float)Math.Cos(a) * (r + 2), cy + (float)Math.Sin(a) * (r + 2),
                        cx + (float)Math.Cos(a) * (r + 5), cy + (float)Math.Sin(a) * (r + 5));
        }
      using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, cx - r, cy - r, 2 * r, 2 * r);
      using (Pen p = new Pen(Color.FromArgb(206, 150, 0), 1f)) g.DrawEllipse(p, cx - r, cy - r, 2 * r, 2 * r);
    }
    static void DrawMoon(Graphics g, float cx, float cy, float r) {
      using (SolidBrush b = new SolidBrush(Color.FromArgb(236, 241, 250))) g.FillEllipse(b, cx - r, cy - r, 2 * r, 2 * r);
      using (Pen p = new Pen(Color.FromArgb(120, 132, 152), 1f)) g.DrawEllipse(p, cx - r, cy - r, 2 * r, 2 * r);
      // clip to transparent to carve the crescent out of the disc
      System.Drawing.Drawing2D.CompositingMode m = g.CompositingMode;
      // SourceCopy writes the transparent colour straight into the pixels instead of blending it,
      // which would change nothing. The second disc is offset right by 0.7r and up by 1, so a
      // crescent remains on the left. The old mode is restored so later drawing blends again.
      g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
      using (SolidBrush b = new SolidBrush(Color.Transparent))
        g.FillEllipse(b, cx - r + r * 0.7f, cy - r - 1, 2 * r, 2 * r);
      g.CompositingMode = m;
    }
    static void DrawCloud(Graphics g, float cx, float cy, float w, Color fill, Color outline) {
      // Example: w 24 gives u 6, so the lobes are circles of diameter 13.2, 15.6 and 12.6, and the
      // base is a 24 by 6 rectangle starting at cx-12, cy+3. All five shapes are filled and
      // outlined as one path.
      float u = w / 4f;                          // cloud path: lobes at centre±u scale
      using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
        path.AddEllipse(cx - 2 * u, cy - 0.4f * u, 2.2f * u, 2.2f * u);
        path.AddEllipse(cx - 0.6f * u, cy - 1.3f * u, 2.6f * u, 2.6f * u);
        path.AddEllipse(cx + 0.9f * u, cy - 0.5f * u, 2.1f * u, 2.1f * u);
        path.AddRectangle(new RectangleF(cx - 2 * u, cy + 0.5f * u, 4 * u, u));
        using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
        using (Pen p = new Pen(outline, 1.4f)) g.DrawPath(p, path);
      }
    }

    // Largest font whose measured digits fit rect; outline = dark digits at
    // the surrounding offsets, single white pass on top.
    static void DrawTempBig(Graphics g, int temp, RectangleF rect) {
      // Pixel sizes are tried from rect.Height+8 down to 9, and the first that fits is kept. For
      // the 34x60 box this starts at 68 px, and a wider string such as "-12" ends smaller than
      // "5". Fonts that do not fit are disposed; if none fits, a 10 px font is used anyway.
      string s = temp.ToString();
      // The typographic format drops the default padding, so the measured box is tight around the
      // digits.
      StringFormat fmt = StringFormat.GenericTypographic;
      Font font = null;
      for (float size = rect.Height + 8; size > 8; size--) {
        Font f = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
        SizeF m = g.MeasureString(s, f, PointF.Empty, fmt);
        if (m.Width <= rect.Width && m.Height <= rect.Height) { font = f; break; }
        f.Dispose();
      }
      if (font == null) font = new Font("Segoe UI", 10, FontStyle.Bold, GraphicsUnit.Pixel);
      using (font) using (StringFormat sf = new StringFormat(fmt) {
          Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
      using (SolidBrush black = new SolidBrush(Color.FromArgb(240, 0, 0, 0)))
      using (SolidBrush white = new SolidBrush(Color.White)) {
        // The dark pass uses every offset with a squared distance from 1 to 5. That is 20 of the
        // 25 cells in the 5x5 grid, skipping the centre and the four corners (squared distance 8);
        // the white pass then covers the middle.
        for (int dx = -2; dx <= 2; dx++)
          for (int dy = -2; dy <= 2; dy++)
            if (dx * dx + dy * dy > 0 && dx * dx + dy * dy <= 5)
              g.DrawString(s, font, black, new RectangleF(rect.X + dx, rect.Y + dy, rect.Width, rect.Height), sf);
        g.DrawString(s, font, white, rect, sf);
      }
    }

    // Windows keeps a NotifyIconSettings key per tray icon; set IsPromoted on
    // the entries for our exe. No effect before the key exists, so retries also
    // run. Hiding and showing the icon once after the first change makes the
    // shell re-read the state.
    void PromoteTrayIcon() {
      bool changed = false;
      try {
        using (RegistryKey root = Registry.CurrentUser.OpenSubKey(
            @"Control Panel\NotifyIconSettings", true)) {
          if (root == null) return;
          foreach (string name in root.GetSubKeyNames()) {
            using (RegistryKey k = root.OpenSubKey(name, true)) {
              if (k == null) continue;
              string exe = k.GetValue("ExecutablePath") as string;
              // Every entry whose ExecutablePath contains TacticalDisplay, in any case, is
              // promoted, not just the first match.
              if (exe == null || exe.IndexOf("TacticalDisplay", StringComparison.OrdinalIgnoreCase) < 0) continue;
              object v = k.GetValue("IsPromoted");
              // A write happens only when the value is missing, is not an int, or differs from 1;
              // when every match is already promoted, changed stays false.
              if (!(v is int) || (int)v != 1) {
                k.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                changed = true;
              }
            }
          }
        }
      } catch { }
      // The hide/show refresh happens at most once per process; later rewrites still set the flag
      // but are not followed by a refresh.
      if (changed && !_promotedOnce && _tray != null) {
        _promotedOnce = true;
        try { _tray.Visible = false; _tray.Visible = true; } catch { }
      }
    }

    static bool IsAutoStart() {
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) {
        // Only the presence of the named value is checked, not whether it points to this
        // executable.
        return k != null && k.GetValue(RunName) != null;
      }
    }
    static void SetAutoStart(bool on) {
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
        if (k == null) return;
        // The path is quoted so spaces survive on the command line. Deleting with false does not
        // throw when the value is already absent.
        if (on) k.SetValue(RunName, "\"" + Application.ExecutablePath + "\" /background");
        else k.DeleteValue(RunName, false);
      }
    }
  }
}
