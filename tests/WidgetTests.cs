/*
 * These tests load the widget assembly under the alias widget and build a WidgetContext directly.
 * They read its private fields (_form, _tray, _wxTimer, _iconHandle) and call its private methods
 * by reflection. They cover a hidden start and a second launch, the overlay toggle, the Run value,
 * the weather tooltip and icon, weather categories, and tray icon promotion. TACTICAL_UPDATE_URL
 * is set so timer-driven update checks stay on this machine.
 */
extern alias widget;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using widget::TacticalWidget;
using Xunit;

public class WidgetTests : IDisposable
{
    /// <summary>
    /// Static is included so the same flags find private static members such as Main and WxCat.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    WidgetContext _ctx;

    public WidgetTests()
    {
        // Update checks from the widget's timers go to this machine.
        Environment.SetEnvironmentVariable("TACTICAL_UPDATE_URL", "http://127.0.0.1:9/version.txt");
    }

    public void Dispose()
    {
        // TestAnswer is static, so a value left set would leak into later tests.
        CoreWebView2.TestAnswer = null;
        if (_ctx == null) return;
        Tray.Dispose();
        Form.Dispose();
        _ctx.Dispose();
    }

    // Only the second-launch test names the show event: each context's listener waits on it for good.
    WidgetContext Start(bool showOnStart, string showEvent = null)
    {
        // With a null name the wait handle is unnamed and local to this process.
        return _ctx = new WidgetContext(new EventWaitHandle(false, EventResetMode.AutoReset, showEvent), showOnStart);
    }

    static object Get(object o, string field) { return o.GetType().GetField(field, Private).GetValue(o); }
    WidgetForm Form { get { return (WidgetForm)Get(_ctx, "_form"); } }
    NotifyIcon Tray { get { return (NotifyIcon)Get(_ctx, "_tray"); } }
    ToolStripItem MenuItem(string text) { return Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith(text)); }
    CoreWebView2 Page { get { return Form.Controls.OfType<WebView2>().Single().CoreWebView2; } }

    [Fact]
    public void ABackgroundStartLoadsThePageHiddenAndASecondLaunchShowsIt()
    {
        Start(false, "TacticalDisplayWidgetShow");
        // The page loads while the form stays hidden.
        TestSupport.PumpUntil(() => Page != null && Page.Source.StartsWith("https://web.screensaver-host.example/index.html?v="));
        Assert.Contains("&user=" + Uri.EscapeDataString(Environment.UserName) + "&host=", Page.Source);
        Assert.False(Form.Visible);
        // Main runs while this thread holds the named mutex, as a second launch would find it. The
        // test then waits for the hidden form to become visible.
        using (new Mutex(true, "TacticalDisplayWidgetMutex"))
            typeof(WidgetContext).Assembly.GetType("TacticalWidget.WidgetProgram").GetMethod("Main", Private).Invoke(null, new object[] { new string[0] });
        TestSupport.PumpUntil(() => Form.Visible);
    }

    [Fact]
    public void FullscreenOverlayTogglesAndBack()
    {
        Start(true);
        Rectangle window = Form.Bounds;
        // The first click must turn the form borderless and topmost over its whole screen. The
        // second click must bring back the bounds recorded before.
        MenuItem("Fullscreen Overlay").PerformClick();
        Assert.Equal(FormBorderStyle.None, Form.FormBorderStyle);
        Assert.True(Form.TopMost);
        Assert.Equal(Screen.FromControl(Form).Bounds, Form.Bounds);
        MenuItem("Fullscreen Overlay").PerformClick();
        Assert.Equal(FormBorderStyle.Sizable, Form.FormBorderStyle);
        Assert.False(Form.TopMost);
        Assert.Equal(window, Form.Bounds);
    }

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValue()
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Creates the Run key up front so that OpenSubKey below cannot return null.
        Registry.CurrentUser.CreateSubKey(runKey).Dispose();
        Start(true);
        var item = (ToolStripMenuItem)MenuItem("Start with Windows");
        item.PerformClick();
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey))
            Assert.Equal("\"" + Application.ExecutablePath + "\" /background", k.GetValue("TacticalDisplayWidget"));
        Assert.True(item.Checked);
        item.PerformClick();
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey))
            Assert.Null(k.GetValue("TacticalDisplayWidget"));
        Assert.False(item.Checked);
    }

    [Fact]
    public void ThePagesWeatherBecomesTheTrayTooltipAndIcon()
    {
        Start(false);
        TestSupport.PumpUntil(() => Page != null);
        MethodInfo update = typeof(WidgetContext).GetMethod("UpdateWeather", Private);
        var timer = (System.Windows.Forms.Timer)Get(_ctx, "_wxTimer");

        // With TestAnswer null, the stub answers "null", and the tooltip stays at its loading text
        // on the 8 s interval.
        update.Invoke(_ctx, null); // no weather yet: "null"
        Assert.Equal("Tactical Display - loading weather...", Tray.Text);
        Assert.Equal(8000, timer.Interval);

        // Traced from the expected tooltip, 21 is the temperature, 25 the high, 15 the low, then
        // come Cloudy, Berlin and the unit C. A successful read moves the timer to 60 s and sets
        // an icon handle.
        CoreWebView2.TestAnswer = "\"21|3|1|25|15|Cloudy|Berlin|C\"";
        update.Invoke(_ctx, null);
        Assert.Equal("Berlin 21°C  H25 L15  Cloudy", Tray.Text);
        Assert.NotEqual(IntPtr.Zero, (IntPtr)Get(_ctx, "_iconHandle"));
        Assert.Equal(60000, timer.Interval);
    }

    [Fact]
    public void WeatherCodesMapToTheirCategories()
    {
        MethodInfo wxCat = typeof(WidgetContext).GetMethod("WxCat", Private);
        var cases = new[] { Tuple.Create(1, "clear"), Tuple.Create(2, "partly"), Tuple.Create(48, "cloud"), Tuple.Create(75, "snow"),
            Tuple.Create(86, "snow"), Tuple.Create(99, "storm"), Tuple.Create(61, "rain"), Tuple.Create(81, "rain"), Tuple.Create(10, "cloud") };
        foreach (var c in cases) Assert.Equal(c.Item2, wxCat.Invoke(null, new object[] { c.Item1 }));
    }

    [Fact]
    public void TheTrayIconsOfThisExeArePromoted()
    {
        const string settings = @"Control Panel\NotifyIconSettings";
        // Two tray entries are seeded. Only the one whose path names TacticalDisplayWidget.exe
        // must gain IsPromoted=1. The whole settings tree is deleted afterwards.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(settings + @"\1")) k.SetValue("ExecutablePath", @"C:\Apps\TacticalDisplayWidget.exe");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(settings + @"\2")) k.SetValue("ExecutablePath", @"C:\Apps\Other.exe");
        try
        {
            Start(true);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(settings + @"\1")) Assert.Equal(1, k.GetValue("IsPromoted"));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(settings + @"\2")) Assert.Null(k.GetValue("IsPromoted"));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(settings); }
    }
}
