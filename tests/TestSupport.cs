/*
 * Helpers shared by the test classes. They pump the WinForms message loop, find a free loopback
 * port, hold X keys down through xdotool, serve a fixed version file over HttpListener, and run an
 * exe under Mono with folders of its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The programs' forms and timers share static state and the one X display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestSupport
{
    public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>Runs this thread's message loop until done() holds.</summary>
    public static void PumpUntil(Func<bool> done, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        // done() is checked before each pump, so a condition that already holds returns without
        // pumping. On timeout, the failing assertion throws.
        while (!done())
        {
            Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick. Stopping the listener releases the port, so the caller can
        // bind it again.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Holds an X key down long enough for a 250 ms poll to see it.</summary>
    public static void PressKey(string key)
    {
        Process.Start("xdotool", "keydown " + key).WaitForExit();
        // 600 ms covers more than two 250 ms polls, so at least one poll sees the key down.
        Thread.Sleep(600);
        Process.Start("xdotool", "keyup " + key).WaitForExit();
    }
}

/// <summary>A version file served on 127.0.0.1, counting its requests.</summary>
sealed class VersionServer : IDisposable
{
    readonly HttpListener _listener = new HttpListener();
    public readonly string Url;
    public int Requests;

    public VersionServer(string body)
    {
        string prefix = "http://127.0.0.1:" + TestSupport.FreePort() + "/";
        Url = prefix + "version.txt";
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        new Thread(delegate()
        {
            try
            {
                // Runs until Dispose closes the listener. GetContext then throws, and the empty
                // catch ends the thread.
                while (true)
                {
                    HttpListenerContext ctx = _listener.GetContext();
                    // Interlocked because the count rises on this thread while the test thread
                    // reads it.
                    Interlocked.Increment(ref Requests);
                    // Every request gets the same body, whatever path or method it asks for.
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                    ctx.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { _listener.Close(); }
}

/// <summary>A program's exe under Mono, with a temp and data folder of its own.</summary>
sealed class MonoRun : IDisposable
{
    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    public readonly Process Process;

    public MonoRun(string exe, string args, string updateUrl = null)
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
        // Under Mono, the temp path follows TMPDIR and the local application data folder follows
        // XDG_DATA_HOME, so the log and extracted files land in Dir.
        psi.EnvironmentVariables["TMPDIR"] = Dir;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Dir;
        // Without an updateUrl, the run is pointed at a loopback address rather than the default
        // source.
        psi.EnvironmentVariables["TACTICAL_UPDATE_URL"] = updateUrl ?? "http://127.0.0.1:9/version.txt";
        Process = Process.Start(psi);
    }

    public string LogPath { get { return Path.Combine(Dir, "tactical-scr.log"); } }
    /// <summary>
    /// Empty until the program writes its log, so WaitForLog simply keeps polling.
    /// </summary>
    public string Log { get { return File.Exists(LogPath) ? File.ReadAllText(LogPath) : ""; } }

    public void WaitForLog(string text, int timeoutMs = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (!Log.Contains(text))
        {
            Assert.False(Process.HasExited, "exited early; log:\n" + Log);
            Assert.True(sw.ElapsedMilliseconds < timeoutMs, "no \"" + text + "\" in the log:\n" + Log);
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Kills a run that is still going. Dir is left on disk.
        if (!Process.HasExited) Process.Kill();
    }
}
