/*
 * Maps an action key to a Windows settings page, tool, folder or web page and opens it, returning
 * an object with an ok flag; unknown keys throw. Most keys go through Shell.Open, while the
 * reliability and system file check keys start processes directly so they can pass arguments.
 */
using System.Diagnostics;

namespace CoreBoost;

/// <summary>Opens Windows' own tools and driver pages, and runs the built-in system file check.</summary>
static class Actions
{
    public static object Run(string key)
    {
        switch (key)
        {
            case "winupdate": Shell.Open("ms-settings:windowsupdate"); break;
            case "startup": Shell.Open("ms-settings:startupapps"); break;
            case "storage": Shell.Open("ms-settings:storagesense"); break;
            case "gamemode": Shell.Open("ms-settings:gaming-gamemode"); break;
            case "power": Shell.Open("powercfg.cpl"); break;
            case "devmgr": Shell.Open("devmgmt.msc"); break;
            // If the reliability view fails to start, the error is swallowed, so this key still
            // reports ok = true.
            case "reliability": try { Process.Start("perfmon.exe", "/rel"); } catch { } break;
            case "mdsched": Shell.Open("mdsched.exe"); break;
            case "restore": Shell.Open("rstrui.exe"); break;
            case "sfc":
                try
                {
                    // UseShellExecute with the runas verb requests elevation, and declining that
                    // prompt throws, which gives the Cancelled result; /k keeps the console open
                    // after the scan so its output stays visible.
                    Process.Start(new ProcessStartInfo("cmd.exe",
                        "/k echo CoreBoost: checking Windows system files. This takes 5 to 15 minutes. && sfc /scannow")
                    { UseShellExecute = true, Verb = "runas" });
                }
                catch { return new { ok = false, message = "Cancelled." }; }
                break;
            case "minidump":
                Shell.Open(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump"));
                break;
            case "driver-nvidia": Shell.Open("https://www.nvidia.com/en-us/drivers/"); break;
            case "driver-amd": Shell.Open("https://www.amd.com/en/support/download/drivers.html"); break;
            case "driver-intel": Shell.Open("https://www.intel.com/content/www/us/en/support/detect.html"); break;
            case "vcredist": Shell.Open("https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist"); break;
            default: throw new InvalidOperationException("Unknown action");
        }
        return new { ok = true };
    }
}
