using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CoreBoost;

/// <summary>Read-only facts about this PC: elevation, memory, startup apps and the graphics card's maker.</summary>
internal static class SysInfo
{
    public static bool IsAdmin => Environment.IsPrivilegedProcess;

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public int dwLength;
        public int dwMemoryLoad;
        public long ullTotalPhys;
        public long ullAvailPhys;
        public long ullTotalPageFile;
        public long ullAvailPageFile;
        public long ullTotalVirtual;
        public long ullAvailVirtual;
        public long ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>Memory in use as a percentage, with total and available physical memory in bytes.</summary>
    public static (int pct, long total, long avail) Memory()
    {
        var m = new MEMORYSTATUSEX { dwLength = Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref m);
        return (m.dwMemoryLoad, m.ullTotalPhys, m.ullAvailPhys);
    }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Apps that start with Windows: the Run keys' values and the Startup folders' files. What cannot be read is passed over.</summary>
    public static List<object> StartupItems()
    {
        var items = new List<object>();
        foreach (var hive in new[] { "HKCU", "HKLM" })
            try
            {
                using var key = (hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine).OpenSubKey(RunKey);
                foreach (var name in key?.GetValueNames() ?? [])
                    items.Add(new { name, source = hive + @"\" + RunKey });
            }
            catch { }
        foreach (var folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
            try
            {
                var dir = Environment.GetFolderPath(folder);
                // desktop.ini only holds the folder's display settings and starts nothing.
                foreach (var file in Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    items.Add(new { name = Path.GetFileNameWithoutExtension(file), source = dir });
            }
            catch { }
        return items;
    }

    /// <summary>"nvidia", "amd" or "intel" from the display adapters' driver entries, "" when none can be read.</summary>
    public static string GpuVendor()
    {
        var text = "";
        try
        {
            using var adapters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // Only the numbered keys (0000, 0001, ...) are adapters; the others cannot be opened.
            foreach (var sub in (adapters?.GetSubKeyNames() ?? []).Where(n => n.All(char.IsAsciiDigit)))
            {
                using var key = adapters!.OpenSubKey(sub);
                text += $" {key?.GetValue("ProviderName")} {key?.GetValue("DriverDesc")}".ToLowerInvariant();
            }
        }
        catch { }
        // A PC with both a graphics card and graphics built into the CPU reports the card's maker.
        if (text.Contains("nvidia")) return "nvidia";
        if (text.Contains("amd") || text.Contains("advanced micro devices")) return "amd";
        return text.Contains("intel") ? "intel" : "";
    }
}
