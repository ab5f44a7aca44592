/*
 * Reads crash-related records from the Windows System and Application event logs and turns them
 * into grouped findings, a timeline and totals. Query is the only reader, and SystemEvents and
 * AppEvents build its XPath filters for the last N days; both CountRecent and Analyze call them.
 * Analyze classifies each record and folds repeats into one Finding per key through its local Add.
 * It then sorts the findings and expands fix ids into text via FixText and into buttons via
 * Buttons. Stop codes are looked up in BugChecks, and app crashes are explained by ExplainAppCrash
 * from the faulting module and exception code.
 */
namespace CoreBoost;

using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;

/// <summary>
/// Turns Windows event log crash records into plain-English findings. Reads the System and Application
/// logs (read-only, no admin needed) for blue screens, unexpected restarts, graphics driver resets,
/// app crashes and hardware errors, matches them to a known cause, and suggests fixes — including
/// one-click buttons where the fix is an action CoreBoost can do.
/// </summary>
internal static class CrashDoctor
{
    // Bug check (blue screen) stop codes → what they mean in plain words and what to do.
    private static readonly Dictionary<uint, Code> BugChecks = new()
    {
        [0x00000050] = new("PAGE_FAULT_IN_NONPAGED_AREA", "Something asked for memory that wasn't there. Common causes are a bad driver, antivirus, or faulty RAM.",
            ["update-gpu", "mdsched", "sfc"]),
        [0x0000000A] = new("IRQL_NOT_LESS_OR_EQUAL", "A driver tried to use memory it wasn't allowed to. Usually a faulty or outdated driver, sometimes unstable RAM or an overclock.",
            ["update-gpu", "winupdate", "undo-oc", "mdsched"]),
        [0x000000D1] = new("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "A driver tried to use memory it wasn't allowed to. Network, graphics and audio drivers are the usual suspects.",
            ["update-gpu", "update-net", "winupdate"]),
        [0x0000001A] = new("MEMORY_MANAGEMENT", "Windows found its memory in a broken state. This is often a RAM problem: a stick going bad, or XMP/EXPO memory speed set higher than the PC can handle.",
            ["mdsched", "undo-oc", "sfc"]),
        [0x00000019] = new("BAD_POOL_HEADER", "Windows' memory bookkeeping got corrupted, usually by a driver.", ["update-gpu", "mdsched"]),
        [0x000000C2] = new("BAD_POOL_CALLER", "A driver misused memory.", ["update-gpu", "winupdate"]),
        [0x0000003B] = new("SYSTEM_SERVICE_EXCEPTION", "A Windows component or driver hit an error it couldn't recover from. Graphics drivers and anti-cheat software are common causes.",
            ["update-gpu", "winupdate", "sfc"]),
        [0x0000007E] = new("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "A driver crashed and Windows couldn't recover. Usually a graphics or other hardware driver.",
            ["update-gpu", "winupdate"]),
        [0x0000001E] = new("KMODE_EXCEPTION_NOT_HANDLED", "A driver crashed and Windows couldn't recover.", ["update-gpu", "winupdate", "mdsched"]),
        [0x00000133] = new("DPC_WATCHDOG_VIOLATION", "A driver froze the PC for too long. Often an old storage (SSD) driver or firmware, or a graphics driver.",
            ["update-gpu", "ssd-firmware", "winupdate"]),
        [0x00000116] = new("VIDEO_TDR_FAILURE", "Your graphics card stopped responding and Windows couldn't restart its driver. Usually a driver problem, an unstable GPU overclock, or overheating.",
            ["update-gpu", "undo-gpu-oc", "temps"]),
        [0x00000117] = new("VIDEO_TDR_TIMEOUT_DETECTED", "Your graphics card stopped responding for a moment.", ["update-gpu", "undo-gpu-oc", "temps"]),
        [0x00000124] = new("WHEA_UNCORRECTABLE_ERROR", "Your hardware reported an error it couldn't fix. Most often an unstable CPU or RAM overclock, overheating, or not enough power.",
            ["undo-oc", "temps", "bios", "psu"]),
        [0x00000101] = new("CLOCK_WATCHDOG_TIMEOUT", "One of your CPU cores stopped responding. Usually an unstable overclock or undervolt, or a BIOS that needs an update.",
            ["undo-oc", "bios", "temps"]),
        [0x0000009F] = new("DRIVER_POWER_STATE_FAILURE", "A driver didn't handle sleep or wake correctly.", ["update-gpu", "update-net", "winupdate"]),
        [0x000000EF] = new("CRITICAL_PROCESS_DIED", "A core part of Windows stopped. Damaged system files or a failing drive are typical causes.", ["sfc", "winupdate", "disk"]),
        [0x00000139] = new("KERNEL_SECURITY_CHECK_FAILURE", "Windows caught a driver corrupting data. Often an outdated driver or faulty RAM.", ["update-gpu", "mdsched", "sfc"]),
        [0x00000154] = new("UNEXPECTED_STORE_EXCEPTION", "Windows had trouble reading memory or the drive. A failing SSD or its driver is a common cause.", ["disk", "ssd-firmware", "sfc"]),
        [0x0000007A] = new("KERNEL_DATA_INPAGE_ERROR", "Windows couldn't read data back from the drive. Check the drive and its cable.", ["disk", "sfc"]),
        [0x000000F4] = new("CRITICAL_OBJECT_TERMINATION", "A core Windows process stopped, often because the drive stopped responding.", ["disk", "sfc"]),
        [0x00000109] = new("CRITICAL_STRUCTURE_CORRUPTION", "Windows found its core code changed. Usually a faulty driver or RAM.", ["mdsched", "update-gpu"]),
        [0x0000003D] = new("INTERRUPT_EXCEPTION_NOT_HANDLED", "A hardware driver crashed.", ["update-gpu", "winupdate"]),
        [0x0000007F] = new("UNEXPECTED_KERNEL_MODE_TRAP", "The CPU hit an error Windows couldn't handle. Often overheating, overclocking or faulty RAM.", ["undo-oc", "temps", "mdsched"]),
        [0x1000007E] = new("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "A driver crashed and Windows couldn't recover.", ["update-gpu", "winupdate"]),
        [0x1000008E] = new("KERNEL_MODE_EXCEPTION_NOT_HANDLED", "A driver crashed and Windows couldn't recover.", ["update-gpu", "mdsched"])
    };

    // Fix id → explanation
    private static readonly Dictionary<string, string> FixText = new()
    {
        ["update-gpu"]     = "Install the latest graphics driver from your GPU maker (a clean install is best).",
        ["update-net"]     = "Update your Wi-Fi or network driver from your motherboard or laptop maker's site.",
        ["winupdate"]      = "Run Windows Update and install everything, including optional driver updates.",
        ["undo-oc"]        = "If you overclocked your CPU or turned on XMP/EXPO in the BIOS, set it back to default and see if the crashes stop.",
        ["undo-gpu-oc"]    = "If you overclocked your graphics card (for example with MSI Afterburner), reset it to default.",
        ["mdsched"]        = "Test your memory with Windows Memory Diagnostic (the PC restarts to run it).",
        ["sfc"]            = "Check and repair Windows system files (takes 5 to 15 minutes).",
        ["temps"]          = "Check temperatures while gaming. Clean dust out of fans and make sure air can flow.",
        ["bios"]           = "Update your motherboard BIOS from the maker's website.",
        ["psu"]            = "If it happens under heavy load, your power supply may not be strong enough or may be failing.",
        ["ssd-firmware"]   = "Update your SSD's firmware with the maker's tool (Samsung Magician, Crucial Storage Executive, WD Dashboard).",
        ["disk"]           = "Check your drive's health. If it's an old hard drive or SSD, back up your files.",
        ["verify"]         = "Verify the game's files in its launcher (Steam: right-click the game, Properties, Installed Files, Verify).",
        ["overlay"]        = "Turn off overlays one at a time (Steam, Discord, NVIDIA, MSI Afterburner/RivaTuner) and test again.",
        ["vcredist"]       = "Reinstall the Microsoft Visual C++ Redistributable (x64 and x86).",
        ["update-game"]    = "Update the game, and check the game's forums for a known crash fix.",
        ["power-check"]    = "Check the power cable and plug. If the PC shuts off under load, the power supply may be weak or overheating."
    };

    /// <summary>
    /// Matches the first 0x-prefixed run of exactly eight hex digits in a message. Analyze uses it
    /// to pull the stop code out of a blue screen record's text, so a message without one yields
    /// code 0.
    /// </summary>
    private static readonly Regex HexCode = new(@"0x[0-9a-fA-F]{8}");

    /// <summary>
    /// One event log record as Query reads it. Props holds the raw insertion strings that Prop
    /// reads by position, and Message is the formatted text or, failing that, the properties joined
    /// with " | ".
    /// </summary>
    public record Evt(DateTime Time, string Kind, string Provider, int Id, string Message, IList<EventProperty> Props);

    /// <summary>
    /// Reads up to max matching records, newest first because ReverseDirection is set, so with the
    /// default of 400 the oldest matches in a busy window are dropped. Any failure opening or
    /// reading the log is logged, and the records collected so far are still returned, so callers
    /// get a possibly empty list instead of an exception.
    /// </summary>
    private static List<Evt> Query(string log, string xpath, int max = 400)
    {
        var all = new List<Evt>();
        try
        {
            var query = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            for (var i = 0; i < max; i++)
            {
                // Each record is disposed at the end of its loop pass, after its fields have been
                // copied into an Evt. A null read means there are no more matching records.
                using var rec = reader.ReadEvent();
                if (rec == null) break;
                string msg = null;
                // FormatDescription can throw when the provider's message resources can't be
                // loaded. The error is swallowed and msg stays null, so the property-based
                // fallback below applies.
                try { msg = rec.FormatDescription(); } catch { }
                IList<EventProperty> props;
                // If Properties can't be read, an empty list keeps Prop() and the fallback message
                // working.
                try { props = rec.Properties; } catch { props = new List<EventProperty>(); }
                // Example: a record with properties "game.exe" and "1.0" whose description can't
                // be formatted gets the message "game.exe | 1.0".
                if (msg == null) msg = string.Join(" | ", props.Select(p => p.Value?.ToString()));
                // A missing creation time becomes DateTime.MinValue, which places such events last
                // in the newest-first orderings used later.
                all.Add(new Evt(rec.TimeCreated ?? DateTime.MinValue, "", rec.ProviderName, rec.Id, msg, props));
            }
        }
        catch (Exception ex) { Log.Write("Event query " + log + " failed: " + ex.Message); }
        return all;
    }

    /// <summary>
    /// Builds the XPath age limit in milliseconds, computed as a long so large day counts don't
    /// overflow int. For days = 7 the limit is 7 × 24 × 3600 × 1000 = 604800000.
    /// </summary>
    private static string Since(int days) => $"TimeCreated[timediff(@SystemTime) <= {days * 24L * 3600 * 1000}]";

    /// <summary>
    /// Filters the System log to Kernel-Power 41, WER system error reporting 1001, EventLog 6008,
    /// Display 4101, and any event ID from the WHEA logger, all within the day window.
    /// </summary>
    private static List<Evt> SystemEvents(int days) =>
        Query("System", "*[System[" + Since(days) + " and ((Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) " +
            "or (Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001) " +
            "or (Provider[@Name='EventLog'] and EventID=6008) " +
            "or (Provider[@Name='Display'] and EventID=4101) " +
            "or (Provider[@Name='Microsoft-Windows-WHEA-Logger']))]]");

    /// <summary>
    /// Filters the Application log to Application Error 1000 and Application Hang 1002 within the
    /// same window; this query has its own 400-record cap.
    /// </summary>
    private static List<Evt> AppEvents(int days) =>
        Query("Application", "*[System[" + Since(days) + " and ((Provider[@Name='Application Error'] and EventID=1000) or (Provider[@Name='Application Hang'] and EventID=1002))]]");

    /// <summary>
    /// Runs both log queries and returns only totals, without building findings. Blue screens count
    /// 1001 records, which the System filter already limits to the WER provider, and hardware
    /// counts every WHEA record, fatal or corrected.
    /// </summary>
    public static Counts CountRecent(int days)
    {
        var sys = SystemEvents(days);
        var app = AppEvents(days);
        return new Counts(
            sys.Count(e => e.Id == 1001),
            sys.Count(e => e.Id == 41 && e.Provider.Contains("Kernel-Power")),
            sys.Count(e => e.Id == 4101),
            app.Count(e => e.Id == 1000),
            sys.Count(e => e.Provider.Contains("WHEA")));
    }

    /// <summary>
    /// Positional totals filled by CountRecent in the order of its constructor call.
    /// </summary>
    public record Counts(int blueScreens, int unexpectedShutdowns, int driverResets, int appCrashes, int hardware);

    /// <summary>
    /// Returns insertion string i as text, or "" when the index is past the end or the value is
    /// null, so fixed positions can be read without bounds checks. Example: Prop(e, 6) on a record
    /// with four properties gives "".
    /// </summary>
    private static string Prop(Evt e, int i) => i < e.Props.Count ? e.Props[i].Value?.ToString() ?? "" : "";

    /// <summary>
    /// Accumulator for one grouped finding. Analyze's Add creates it from the first event with a
    /// given key, and later events only update Count, First, Last and Raw.
    /// </summary>
    private sealed class Finding
    {
        public string Key, Severity, Title, Plain, Raw;
        public int Count;
        public DateTime Last, First;
        public List<string> Fixes = new();
    }

    /// <summary>
    /// A BugChecks entry: the stop code's symbolic name, its plain explanation, and the fix ids
    /// that FixText and Buttons expand.
    /// </summary>
    private record Code(string Name, string Plain, string[] Fixes);

    /// <summary>
    /// Turns fix ids into button descriptors with an action and a label. Duplicate ids give one
    /// button, and ids with no case here, such as "temps" or "verify", give none, so a finding can
    /// have fix text but no button.
    /// </summary>
    private static object[] Buttons(IEnumerable<string> fixes, string vendor)
    {
        var b = new List<object>();
        foreach (var f in fixes.Distinct())
        {
            switch (f)
            {
                case "update-gpu":
                    // The driver button depends on the vendor string: it is added only for
                    // "nvidia", "amd" or "intel", so any other value leaves update-gpu as text
                    // only.
                    if (vendor == "nvidia") b.Add(new { action = "driver-nvidia", label = "Get NVIDIA driver" });
                    else if (vendor == "amd") b.Add(new { action = "driver-amd", label = "Get AMD driver" });
                    else if (vendor == "intel") b.Add(new { action = "driver-intel", label = "Get Intel driver" });
                    break;
                case "winupdate":
                    b.Add(new { action = "winupdate", label = "Open Windows Update" });
                    break;
                case "mdsched":
                    b.Add(new { action = "mdsched", label = "Test memory" });
                    break;
                case "sfc":
                    b.Add(new { action = "sfc", label = "Repair system files" });
                    break;
                // The network driver fix maps to a Device Manager button rather than a download.
                case "update-net":
                    b.Add(new { action = "devmgr", label = "Open Device Manager" });
                    break;
                case "vcredist":
                    b.Add(new { action = "vcredist", label = "Get Visual C++ runtime" });
                    break;
            }
        }
        return b.ToArray();
    }

    /// <summary>
    /// Classifies System records by ID or provider into blue screen, driver reset and hardware
    /// findings. Kernel-Power 41 records are handled in a second pass, so they can be checked
    /// against the blue screen times gathered in the first; application crashes and hangs come
    /// last. The sorted findings, minidump list, newest-first timeline and totals are returned as
    /// one anonymous object.
    /// </summary>
    public static object Analyze(int days)
    {
        var vendor = SysInfo.GpuVendor();
        var sys = SystemEvents(days);
        var app = AppEvents(days);
        var findings = new Dictionary<string, Finding>();
        var timeline = new List<TimelineEntry>();

        // Did we catch a blue screen record near this restart? They look related.
        var bugcheckTimes = new List<DateTime>();

        // Folds repeated events into one finding per key. The first event seen for a key fixes
        // Severity, Title, Plain and Fixes, while later ones only raise Count, widen First and
        // Last, and replace Raw when they are newer. Because Query returns newest first, a
        // finding's text normally comes from its most recent event, such as the driver name in the
        // driver-reset finding.
        void Add(string key, DateTime t, string sev, string title, string plain, string raw, IEnumerable<string> fixes)
        {
            if (!findings.TryGetValue(key, out var f))
                findings[key] = f = new Finding { Key = key, Severity = sev, Title = title, Plain = plain, Raw = raw, Fixes = fixes.ToList(), First = t, Last = t };
            f.Count++;
            if (t > f.Last) { f.Last = t; f.Raw = raw; }
            if (t < f.First) f.First = t;
        }

        foreach (var e in sys)
        {
            // The detail block shows the short date and time, provider, event ID, and the message
            // cut to 600 characters by Trim.
            var raw = $"{e.Time:g}  {e.Provider}  Event {e.Id}\n{Trim(e.Message)}";
            if (e.Id == 1001)
            {
                // If no hex value is found, code stays 0 and the finding key becomes "bsod-0" with
                // the unknown-code text.
                var m = HexCode.Match(e.Message ?? "");
                uint code = 0;
                // Example: "0x00000116" parses to 0x116, giving the key "bsod-116" and the
                // VIDEO_TDR_FAILURE entry. The key uses lowercase hex without leading zeros, so
                // repeats of one stop code merge into one finding.
                if (m.Success) code = Convert.ToUInt32(m.Value, 16);
                // Every blue screen time is kept, recognised or not, for the Kernel-Power
                // de-duplication below.
                bugcheckTimes.Add(e.Time);
                if (BugChecks.TryGetValue(code, out var c))
                    Add("bsod-" + code.ToString("x"), e.Time, "bad", "Blue screen: " + c.Name, c.Plain, raw, c.Fixes);
                else
                    Add("bsod-" + code.ToString("x"), e.Time, "bad", $"Blue screen (stop code 0x{code:X})",
                        "Windows stopped to protect itself. Unknown codes are usually caused by drivers, so updating drivers and Windows is the best first step.",
                        raw, new[] { "update-gpu", "winupdate", "sfc" });
                // c is null when the code isn't in BugChecks, so the timeline shows the hex code
                // instead of a name.
                timeline.Add(new TimelineEntry(e.Time, "Blue screen", c?.Name ?? $"0x{code:X}"));
            }
            else if (e.Id == 4101)
            {
                // Takes the word between "driver" and "stopped" in the message. When the text
                // doesn't match, Groups[1].Value is "", and the driver name is left out of both
                // the plain text and the timeline.
                var driver = Regex.Match(e.Message ?? "", @"driver (\S+) stopped").Groups[1].Value;
                Add("tdr", e.Time, "bad", "Graphics driver stopped responding",
                    "Your screen probably went black for a moment or a game closed. Windows restarted the graphics driver" +
                    (driver != "" ? " (" + driver + ")" : "") + ". Usually fixed by a fresh graphics driver, or by undoing a GPU overclock. Overheating can cause it too.",
                    raw, new[] { "update-gpu", "undo-gpu-oc", "temps" });
                timeline.Add(new TimelineEntry(e.Time, "Driver reset", driver == "" ? "Graphics driver" : driver));
            }
            else if (e.Provider.Contains("WHEA"))
            {
                // Only WHEA IDs 18 and 1 are treated as fatal. Every other WHEA ID goes into the
                // single "whea-corrected" warning finding, so all corrected errors share one
                // count.
                var fatal = e.Id == 18 || e.Id == 1;
                Add("whea-" + (fatal ? "fatal" : "corrected"), e.Time, fatal ? "bad" : "warn",
                    fatal ? "Hardware error (fatal)" : "Hardware warning (corrected)",
                    fatal ? "Your CPU, RAM or another part reported an error that stopped the PC. This is almost always an unstable overclock, overheating, or a power problem."
                          : "A part of your PC reported a small error and fixed it. A few are harmless; lots of them can point to an unstable overclock or a PCIe device problem.",
                    raw, new[] { "undo-oc", "temps", "bios" });
                timeline.Add(new TimelineEntry(e.Time, "Hardware", fatal ? "Fatal hardware error" : "Corrected hardware error"));
            }
        }

        // Unexpected shutdown: Kernel-Power 41. Skip if a WER 1001 happened within 15 minutes (same crash).
        foreach (var e in sys.Where(e => e.Id == 41 && e.Provider.Contains("Kernel-Power")))
        {
            // A restart within 15 minutes either side of any blue screen record is taken as the
            // same crash and skipped, so it adds neither a finding nor a timeline entry.
            if (bugcheckTimes.Any(b => Math.Abs((b - e.Time).TotalMinutes) < 15)) continue;
            // The first property is parsed as a decimal number. A failed parse leaves bugcheck at
            // 0, and the BugcheckCode line is added only when it is nonzero; for example, "278"
            // yields "BugcheckCode: 278 (0x116)".
            uint.TryParse(Prop(e, 0), out var bugcheck);
            var raw = $"{e.Time:g}  Kernel-Power  Event 41\n" + Trim(e.Message) + (bugcheck != 0 ? $"\nBugcheckCode: {bugcheck} (0x{bugcheck:X})" : "");
            // All remaining unexpected restarts share the key "power", so they form one finding
            // whose Count is the number not matched to a blue screen.
            Add("power", e.Time, "bad", "PC restarted without shutting down",
                "Windows didn't get to shut down properly. Either the PC lost power, it froze and was reset with the power button, or it rebooted from a crash so fast nothing was saved. If it happens while gaming, overheating or the power supply are the usual causes.",
                raw, new[] { "temps", "psu", "undo-oc", "update-gpu" });
            timeline.Add(new TimelineEntry(e.Time, "Sudden restart", "Kernel-Power 41"));
        }

        foreach (var e in app)
        {
            // Property 0 is read as the application name for both crash and hang records.
            var exe = Prop(e, 0);
            if (e.Id == 1002)
            {
                // Hangs are grouped per application name, case-insensitively, and skip the crash
                // analysis below.
                Add("hang-" + exe.ToLowerInvariant(), e.Time, "warn", Friendly(exe) + " stopped responding",
                    "The app froze and was closed. If it's a game, this is often a driver, overlay or storage slowdown.",
                    $"{e.Time:g}  Application Hang  Event 1002\n{Trim(e.Message)}", new[] { "update-game", "overlay", "update-gpu" });
                timeline.Add(new TimelineEntry(e.Time, "Froze", exe));
                continue;
            }
            // For crash records, properties 3 and 6 are read as the faulting module and the
            // exception code.
            var module = Prop(e, 3);
            var exc = Prop(e, 6);
            var (explain, fixes) = ExplainAppCrash(exe, module, exc);
            // The key joins the lowercased app and module, so one game crashing in two different
            // modules gives two separate findings.
            Add("app-" + exe.ToLowerInvariant() + "-" + module.ToLowerInvariant(), e.Time, "warn",
                Friendly(exe) + " crashed", explain,
                $"{e.Time:g}  Application Error  Event 1000\nApp: {exe}\nFaulting module: {module}\nException code: {exc}", fixes);
            timeline.Add(new TimelineEntry(e.Time, "App crash", exe + " (" + module + ")"));
        }

        // "bad" findings come first, because true sorts above false when descending, then newer
        // last occurrences. Fix ids without a FixText entry are dropped from the text list but
        // still passed to Buttons.
        var list = findings.Values
            .OrderByDescending(f => f.Severity == "bad")
            .ThenByDescending(f => f.Last)
            .Select(f => new
            {
                key = f.Key,
                severity = f.Severity,
                title = f.Title,
                plain = f.Plain,
                raw = f.Raw,
                count = f.Count,
                last = f.Last,
                first = f.First,
                fixes = f.Fixes.Where(FixText.ContainsKey).Select(x => FixText[x]).ToList(),
                buttons = Buttons(f.Fixes, vendor)
            }).ToList();

        // Recent crash dump files the blue screens left behind
        var dumps = new List<object>();
        try
        {
            // Lists up to the 10 newest .dmp files from the Minidump folder under the Windows
            // directory. A missing folder, or any error while reading it, leaves the list empty.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
            if (Directory.Exists(dir))
                dumps = new DirectoryInfo(dir).GetFiles("*.dmp").OrderByDescending(f => f.LastWriteTime).Take(10)
                    .Select(f => (object)new { name = f.Name, time = f.LastWriteTime, size = f.Length }).ToList();
        }
        catch { }

        // The timeline keeps only the 60 newest entries across all event kinds.
        var timelist = timeline.OrderByDescending(t => t.time).Take(60).ToList();

        // The totals come from the raw query results, not from the findings, so Kernel-Power 41
        // records skipped as part of a blue screen are still counted as unexpected shutdowns here.
        return new
        {
            days,
            vendor,
            findings = list,
            timeline = timelist,
            dumps,
            counts = new
            {
                blueScreens = sys.Count(e => e.Id == 1001),
                unexpectedShutdowns = sys.Count(e => e.Id == 41),
                driverResets = sys.Count(e => e.Id == 4101),
                appCrashes = app.Count(e => e.Id == 1000),
                hangs = app.Count(e => e.Id == 1002)
            }
        };
    }

    /// <summary>
    /// Treats null as empty, trims whitespace, and caps the text at 600 characters, adding an
    /// ellipsis when it cuts.
    /// </summary>
    private static string Trim(string s)
    {
        s = (s ?? "").Trim();
        return s.Length > 600 ? s.Substring(0, 600) + "…" : s;
    }

    /// <summary>
    /// Substitutes "An app" when the record has no application name, so titles read "An app
    /// crashed".
    /// </summary>
    private static string Friendly(string exe) => string.IsNullOrEmpty(exe) ? "An app" : exe;

    /// <summary>
    /// One timeline row; Analyze sorts these by time, newest first, before returning them.
    /// </summary>
    public record TimelineEntry(DateTime time, string kind, string detail);

    /// <summary>Pick a plain-language cause from the faulting module (the dll that crashed).</summary>
    private static (string explain, string[] fixes) ExplainAppCrash(string exe, string module, string exc)
    {
        // The module is lowercased once so every check below is case-insensitive. The checks run
        // in order and the first match wins, so vendor driver prefixes are tested before generic
        // libraries and before the app's own executable.
        var mod = module.ToLowerInvariant();
        string excTxt;
        // Exception codes are matched as bare hex digits, case-insensitively. Any other form, such
        // as one with a 0x prefix, adds no sentence. Each sentence starts with a space so it can
        // be appended straight after the first sentence.
        switch (exc.ToLowerInvariant())
        {
            case "c0000005": excTxt = " It tried to read or write memory it didn't own (access violation)."; break;
            case "c0000409": excTxt = " It detected its own memory got corrupted and shut itself down to be safe."; break;
            case "c0000374": excTxt = " Its memory got corrupted."; break;
            case "c000001d": excTxt = " The CPU was asked to run an instruction it doesn't support, or an overclock is unstable."; break;
            case "e06d7363": excTxt = " The program hit an error in its own code it didn't handle."; break;
            case "80000003": excTxt = " The program hit a deliberate stop point, usually a bug in the program."; break;
            case "c00000fd": excTxt = " It ran out of stack space (a bug in the program)."; break;
            default: excTxt = ""; break;
        }

        // This is a prefix match on the module name, so "nvwgf2umx.dll" counts as the NVIDIA
        // driver.
        if (Regex.IsMatch(mod, @"^(nvwgf2um|nvd3dum|nvoglv|nvlddmkm|nvcuda|nvapi|nvgpucomp)"))
            return ("The crash happened inside the NVIDIA graphics driver." + excTxt + " A clean install of the latest (or the previous stable) NVIDIA driver usually fixes this.",
                new[] { "update-gpu", "undo-gpu-oc", "overlay" });
        if (Regex.IsMatch(mod, @"^(atidxx|amdxx|atiumd|amdxc|aticfx|atio6axx|amdvlk|amdihk)"))
            return ("The crash happened inside the AMD graphics driver." + excTxt + " A clean install of the latest AMD Adrenalin driver usually fixes this.",
                new[] { "update-gpu", "undo-gpu-oc", "overlay" });
        if (Regex.IsMatch(mod, @"^(igd|igx|igc|intelocl)"))
            return ("The crash happened inside the Intel graphics driver." + excTxt, new[] { "update-gpu", "winupdate" });
        // Unlike the driver checks, these names must be followed directly by ".dll".
        // "d3d12core.dll" still matches, because the regex falls back to the longer alternative
        // when "d3d12" isn't followed by ".dll".
        if (Regex.IsMatch(mod, @"^(d3d11|d3d12|d3d12core|dxgi|d3d9|vulkan-1)\.dll"))
            return ("The crash happened in DirectX/Vulkan, the layer between the game and your graphics card." + excTxt + " This is usually a graphics driver issue.",
                new[] { "update-gpu", "winupdate", "verify" });
        if (mod.StartsWith("gameoverlayrenderer"))
            return ("The Steam overlay was involved in the crash." + excTxt + " Try turning off the Steam overlay for this game.",
                new[] { "overlay", "verify" });
        if (mod.StartsWith("discordhook") || mod.StartsWith("rtsshooks") || mod.StartsWith("nvspcap") || mod.StartsWith("obs-") ||
            mod.StartsWith("graphics-hook") || mod.StartsWith("owclient") || mod.StartsWith("medal"))
            return ("An overlay or recording tool (" + module + ") was involved in the crash." + excTxt + " Try turning it off.",
                new[] { "overlay" });
        // \d+ accepts any version number and there is no end anchor, so "msvcp140.dll" and
        // "vcruntime140_1.dll" both match.
        if (Regex.IsMatch(mod, @"^(ucrtbase|msvcp\d+|vcruntime\d+|msvcr\d+)"))
            return ("The crash happened in the Microsoft Visual C++ runtime that the app depends on." + excTxt + " Reinstalling the runtime, and verifying the game files, often fixes this.",
                new[] { "vcredist", "verify", "update-game" });
        if (mod == "kernelbase.dll")
            return ("The app hit an error it couldn't handle and Windows closed it." + excTxt + " For games this is often a missing or damaged game file.",
                new[] { "verify", "update-game", "vcredist" });
        if (mod == "ntdll.dll")
            return ("The app's memory got into a bad state." + excTxt + " Mods, overlays and damaged game files are common causes. If many different apps crash like this, test your RAM.",
                new[] { "verify", "overlay", "mdsched" });
        if (mod.StartsWith("clr.dll") || mod.StartsWith("coreclr") || mod.StartsWith("mono") || mod.StartsWith("unityplayer"))
            return ("The crash happened in the game engine (" + module + ")." + excTxt + " This is usually a bug in the game; update it and verify its files.",
                new[] { "update-game", "verify", "update-gpu" });
        // Reached only when no library rule matched. A module equal to the executable name,
        // compared lowercased, means the crash was in the app's own code.
        if (!string.IsNullOrEmpty(exe) && mod == exe.ToLowerInvariant())
            return ("The crash happened inside the app's own code." + excTxt + " This is usually a bug in the app or game itself: update it and verify its files.",
                new[] { "update-game", "verify" });
        // An empty module or the literal "unknown" gets a generic explanation, while any other
        // module is named in the fallback below.
        if (string.IsNullOrEmpty(mod) || mod == "unknown")
            return ("The app closed unexpectedly." + excTxt, new[] { "update-game", "verify", "update-gpu" });
        return ("The crash happened in " + module + "."  + excTxt + " If this keeps happening, update the app and your drivers.",
            new[] { "update-game", "verify", "update-gpu" });
    }
}
