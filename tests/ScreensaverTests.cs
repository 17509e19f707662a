/*
 * These tests start TacticalDisplay.exe under Mono in preview (/p), saver (/s) and config (/c)
 * mode and judge each run by its exit code and the log file in the run's own folder. One test
 * rebuilds the program against the real WebView2 package to check the files it extracts. The other
 * tests call PcSpec and the program's private form factory inside the test process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using TacticalDisplay;
using Xunit;

public class ScreensaverTests
{
    static readonly string Exe = Path.Combine(TestSupport.BinDir, "TacticalDisplay.exe");

    [Fact]
    public void PreviewReturnsAtOnceAndOpensNothing()
    {
        using (var run = new MonoRun(Exe, "/p"))
        {
            // Preview must end within 15 s with exit code 0, and it must not have written the log
            // file at all.
            Assert.True(run.Process.WaitForExit(15000));
            Assert.Equal(0, run.Process.ExitCode);
            Assert.False(File.Exists(run.LogPath));
        }
    }

    [Fact]
    public void SaverOpensAWindowPerScreenInLogInModeAndEscEndsIt()
    {
        using (var run = new MonoRun(Exe, "/s"))
        {
            // Expects one form per attached screen, as counted by the test process itself.
            run.WaitForLog("forms created: " + Screen.AllScreens.Length);
            run.WaitForLog("navigated");
            // The page is off tactical.local: log-in mode.
            run.WaitForLog("authMode=True");
            Thread.Sleep(2500); // the grace period
            TestSupport.PressKey("Escape");
            Assert.True(run.Process.WaitForExit(10000), run.Log);
            Assert.Contains("exit: ESC", run.Log);
        }
    }

    [Fact]
    public void ConfigModeChecksForUpdatesAfterNineSecondsAndEscEndsIt()
    {
        // Only the number and timing of requests are checked here, not what the version file
        // answers.
        using (var server = new VersionServer("0.0.1\nhttp://127.0.0.1/download"))
        using (var run = new MonoRun(Exe, "/c", server.Url))
        {
            var sw = Stopwatch.StartNew();
            run.WaitForLog("forms created");
            while (server.Requests == 0 && sw.ElapsedMilliseconds < 30000) Thread.Sleep(100);
            Assert.Equal(1, server.Requests);
            // 8500 ms leaves half a second of slack under the nine seconds. The check before it
            // requires exactly one request by the time the first one arrives.
            Assert.True(sw.ElapsedMilliseconds >= 8500, "checked after " + sw.ElapsedMilliseconds + " ms");
            TestSupport.PressKey("Escape");
            Assert.True(run.Process.WaitForExit(10000), run.Log);
        }
    }

    [Fact]
    public void BootstrapExtractsTheEmbeddedWebView2Files()
    {
        string root = TestSupport.BinDir;
        while (!File.Exists(Path.Combine(root, "TacticalDisplay.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // Builds into a fresh temp folder against the real package (WebView2Stub=false).
        // -nodeReuse:false keeps the build from leaving build nodes running after it ends.
        var build = Process.Start(new ProcessStartInfo("dotnet", "build \"" + Path.Combine(root, "src/TacticalDisplay/TacticalDisplay.csproj")
            + "\" -p:WebView2Stub=false -nodeReuse:false -o " + dir + "/bin") { UseShellExecute = false });
        Assert.True(build.WaitForExit(300000));
        Assert.Equal(0, build.ExitCode);

        using (var run = new MonoRun(Path.Combine(dir, "bin/TacticalDisplay.exe"), "/p"))
        {
            Assert.True(run.Process.WaitForExit(15000));
            // run.Dir is the run's TMPDIR and XDG_DATA_HOME, so the extracted files land under it.
            // The two managed DLLs must match the built copies byte for byte. The loader is only
            // checked to be non-empty.
            string rt = Path.Combine(run.Dir, "TacticalDisplay/rt");
            foreach (string dll in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "bin", dll)), File.ReadAllBytes(Path.Combine(rt, dll)));
            Assert.True(new FileInfo(Path.Combine(rt, "WebView2Loader.dll")).Length > 0);
        }
    }

    /// <summary>
    /// Subscribes before BeginGather so that a gather that ends quickly cannot raise Ready unseen.
    /// The handler is removed in finally so that it does not outlive the test.
    /// </summary>
    static Dictionary<string, object> GatherSpec()
    {
        var ready = new ManualResetEventSlim();
        EventHandler onReady = delegate { ready.Set(); };
        PcSpec.Ready += onReady;
        try
        {
            PcSpec.BeginGather();
            Assert.True(ready.Wait(30000));
        }
        finally { PcSpec.Ready -= onReady; }
        return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(PcSpec.Json);
    }

    [Fact]
    public void GatherFindsThisMachinesSpec()
    {
        Dictionary<string, object> spec = GatherSpec();
        Assert.Equal(Environment.ProcessorCount, spec["cores"]);
        Assert.True(Convert.ToDouble(spec["ramGB"]) > 0);
        Assert.True(Convert.ToDouble(spec["ramFreeGB"]) <= Convert.ToDouble(spec["ramGB"]));
        var disks = (object[])spec["disks"];
        Assert.NotEmpty(disks);
        foreach (Dictionary<string, object> disk in disks)
            Assert.True(Convert.ToDouble(disk["freeGB"]) <= Convert.ToDouble(disk["sizeGB"]));
        Assert.Null(spec["gpu"]); // no registry source answers here
    }

    [Fact]
    public void TheSaversFormOpensThePageAndHandsItTheSpec()
    {
        // CreateForm is a private static method of TacticalDisplay.Program that takes a Screen, so
        // it is reached by reflection.
        MethodInfo createForm = typeof(PcSpec).Assembly.GetType("TacticalDisplay.Program").GetMethod("CreateForm", BindingFlags.NonPublic | BindingFlags.Static);
        using (var form = (Form)createForm.Invoke(null, new object[] { Screen.PrimaryScreen }))
        {
            var wv = form.Controls.OfType<WebView2>().Single();
            // Pumps the message loop because the stub's Navigate raises its events through
            // BeginInvoke. The script is matched exactly, including the dispatched 'pcspec' event.
            TestSupport.PumpUntil(() => wv.CoreWebView2 != null && PcSpec.Json != null
                && wv.CoreWebView2.Scripts.Contains("window.__PCSPEC=" + PcSpec.Json + ";window.dispatchEvent(new Event('pcspec'));"));
            Assert.Equal(Screen.PrimaryScreen.Bounds, form.Bounds);
            Assert.StartsWith("https://web.screensaver-host.example/index.html?v=", wv.CoreWebView2.Source);
            Assert.EndsWith("&user=" + Uri.EscapeDataString(Environment.UserName) + "&host=" + Uri.EscapeDataString(Environment.MachineName), wv.CoreWebView2.Source);
        }
    }
}
