using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace TacticalDisplay
{
    /// <summary>
    /// The hardware details given to the page as window.__PCSPEC. Every source used here answers on
    /// Windows and under Mono alike; one that does not answer gives null.
    /// </summary>
    static class PcSpec
    {
        const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        static int _gathering;

        /// <summary>Null until the first gather ends, then a JSON object.</summary>
        public static string Json { get; private set; }

        /// <summary>Raised on the gathering thread when a gather ends.</summary>
        public static event EventHandler Ready;

        public static void BeginGather()
        {
            // A call while a gather runs is ignored.
            if (Interlocked.CompareExchange(ref _gathering, 1, 0) != 0) return;
            var t = new Thread(delegate()
            {
                Json = Gather();
                _gathering = 0;
                var ready = Ready;
                if (ready != null) ready(null, EventArgs.Empty);
            });
            t.IsBackground = true;
            t.Start();
        }

        static string Gather()
        {
            var ci = new ComputerInfo();
            var sb = new StringBuilder("{");
            sb.Append("\"cpu\":").Append(Str(Try(() => Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")?.GetValue("ProcessorNameString") as string)));
            sb.Append(",\"cores\":").Append(Environment.ProcessorCount);
            sb.Append(",\"ramGB\":").Append(Try(() => GB(ci.TotalPhysicalMemory)) ?? "null");
            sb.Append(",\"ramFreeGB\":").Append(Try(() => GB(ci.AvailablePhysicalMemory)) ?? "null");
            sb.Append(",\"gpu\":").Append(Str(Try(Gpu)));
            sb.Append(",\"os\":").Append(Str(Try(() => ci.OSFullName)));
            sb.Append(",\"disks\":[");
            string sep = "";
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    string disk = "{\"name\":" + Str(d.Name) + ",\"sizeGB\":" + GB((ulong)d.TotalSize) + ",\"freeGB\":" + GB((ulong)d.AvailableFreeSpace) + "}";
                    sb.Append(sep).Append(disk);
                    sep = ",";
                }
                catch { }
            }
            return sb.Append("]}").ToString();
        }

        /// <summary>DriverDesc of the first display adapter under the display adapters' class key.</summary>
        static string Gpu()
        {
            using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(DisplayClassKey))
            {
                if (cls == null) return null;
                string[] names = cls.GetSubKeyNames();
                Array.Sort(names, StringComparer.Ordinal);
                foreach (string name in names)
                {
                    string desc = Try(() => { using (RegistryKey k = cls.OpenSubKey(name)) return k?.GetValue("DriverDesc") as string; });
                    if (!string.IsNullOrEmpty(desc)) return desc;
                }
            }
            return null;
        }

        static string Try(Func<string> source)
        {
            try { return source(); } catch { return null; }
        }

        static string GB(ulong bytes)
        {
            return (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>A JSON string, or null; the result is also a valid JavaScript literal.</summary>
        static string Str(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
