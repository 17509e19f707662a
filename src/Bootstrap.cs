/*
 * Copies the WebView2 DLLs embedded in this executable into a per-user local data folder and makes
 * that folder the native DLL search directory. It also adds an assembly-resolve handler that loads
 * managed assemblies from the same folder. Resolve reads the folder path that Init stores, so it
 * works only after Init has run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

// WebView2Loader.dll must be an unmanaged DLL on the process DLL search
// path; Bootstrap extracts the three WebView2 DLLs embedded in this EXE at
// startup and points SetDllDirectory at the extraction folder.
internal static class Bootstrap
{
    static string _rt;

    /// <summary>
    /// Each row pairs a manifest resource name with the file name it is written to in _rt.
    /// </summary>
    static readonly string[,] MAP = {
        { "WV2Core",      "Microsoft.Web.WebView2.Core.dll" },
        { "WV2WinForms",  "Microsoft.Web.WebView2.WinForms.dll" },
        { "WV2Loader",    "WebView2Loader.dll" }
    };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetDllDirectory(string lpPathName);

    public static void Init()
    {
        // Any exception here is swallowed, so startup continues without extraction or the resolve
        // hook.
        try {
            _rt = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TacticalDisplay","rt");
            Directory.CreateDirectory(_rt);
            Assembly asm = Assembly.GetExecutingAssembly();
            for (int i = 0; i < MAP.GetLength(0); i++)
                Extract(asm, MAP[i, 0], Path.Combine(_rt, MAP[i, 1]));
            try { SetDllDirectory(_rt); } catch { }
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        } catch { }
    }

    static void Extract(Assembly asm, string res, string outPath)
    {
        using (Stream st = asm.GetManifestResourceStream(res)) {
            if (st == null) return;
            // A file of equal length is treated as current, because contents are not compared.
            if (File.Exists(outPath) && new FileInfo(outPath).Length == st.Length) return;
            try {
                // A failed write is ignored, and any existing file stays in place.
                using (FileStream fs = File.Create(outPath)) st.CopyTo(fs);
            } catch { }
        }
    }

    static Assembly Resolve(object sender, ResolveEventArgs e)
    {
        try {
            // Only the simple name is used, so version and key token are ignored; for example,
            // "Microsoft.Web.WebView2.Core, Version=…" maps to
            // _rt\Microsoft.Web.WebView2.Core.dll.
            string simple = new AssemblyName(e.Name).Name;
            string p = Path.Combine(_rt, simple + ".dll");
            if (File.Exists(p)) return Assembly.LoadFrom(p);
        } catch { }
        // Returning null leaves resolution to the runtime's normal failure path.
        return null;
    }
}
