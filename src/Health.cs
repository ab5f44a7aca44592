/*
 * Gathers memory use, system drive space, startup items, junk size, recent crashes, power plan and
 * uptime, then starts a score at 100 and subtracts a penalty for each problem it finds. Each
 * problem becomes an issue record holding its severity, message, target tab and penalty. The final
 * score is clamped to 0–100 and mapped to a label, then returned with the issues and the raw
 * readings. The progress callback runs before each group of readings, so a caller can show status.
 */
namespace CoreBoost;

/// <summary>One-number health check: specs, storage, memory, startup, crashes and power,
/// turned into a score and a plain-English list of things to fix. Read-only.</summary>
static class Health
{
    public static object Run(Action<string> progress)
    {
        progress("Reading your PC's specs");
        var mem = SysInfo.Memory();
        // Measures the drive that holds the Windows system folder, and falls back to C:\ if no
        // root is found.
        var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
        // A drive that reports zero total size counts as 100% free, so it never raises a space
        // issue and the division by zero is avoided.
        double freePct = drive.TotalSize > 0 ? 100.0 * drive.AvailableFreeSpace / drive.TotalSize : 100;
        var startup = SysInfo.StartupItems();
        progress("Measuring junk files");
        long junk = Cleaner.QuickJunkTotal();
        progress("Checking recent crashes");
        var crashes = CrashDoctor.CountRecent(7);
        var plan = Power.Active();
        // TickCount64 counts milliseconds since boot, and 86,400,000 ms is one day, so 259,200,000
        // ms gives 3.0 days.
        double uptimeDays = Environment.TickCount64 / 86_400_000.0;

        int score = 100;
        var issues = new List<object>();

        // Local helper that both lowers the shared score and records the issue, so the penalties
        // and the issue list always stay in step.
        void Issue(int penalty, string sev, string title, string detail, string tab)
        {
            score -= penalty;
            issues.Add(new { sev, title, detail, tab, penalty });
        }

        if (crashes.blueScreens + crashes.unexpectedShutdowns > 0)
        {
            int n = crashes.blueScreens + crashes.unexpectedShutdowns;
            // The penalty grows by 8 per crash and is capped at 24, so two crashes cost 16 and
            // four crashes cost 24.
            Issue(Math.Min(24, 8 * n), "bad",
                $"{n} crash{(n == 1 ? "" : "es")} or sudden restart{(n == 1 ? "" : "s")} this week",
                "Your PC restarted without shutting down properly. Crash Doctor explains why.", "doctor");
        }
        if (crashes.driverResets > 0)
            Issue(Math.Min(10, 4 * crashes.driverResets), "bad",
                $"Graphics driver stopped responding {crashes.driverResets} time{(crashes.driverResets == 1 ? "" : "s")}",
                "This often shows up as a black screen or a game closing. See Crash Doctor.", "doctor");
        if (crashes.appCrashes >= 3)
            Issue(5, "warn", $"{crashes.appCrashes} app or game crashes this week",
                "Crash Doctor shows which ones and the likely cause.", "doctor");

        if (freePct < 10)
            Issue(20, "bad", $"Your {drive.Name.TrimEnd('\\')} drive is almost full ({freePct:0}% free)",
                "Windows and games slow down and updates can fail when the drive is this full.", "clean");
        else if (freePct < 20)
            Issue(10, "warn", $"Your {drive.Name.TrimEnd('\\')} drive is getting full ({freePct:0}% free)",
                "Aim for at least 20% free space.", "clean");

        // 5L << 30 is 5 GiB and 1L << 30 is 1 GiB, and only one of the two tiers can apply.
        if (junk > 5L << 30)
            Issue(10, "warn", $"{Fmt.Bytes(junk)} of junk files found", "Temp files and caches you can safely remove.", "clean");
        else if (junk > 1L << 30)
            Issue(5, "warn", $"{Fmt.Bytes(junk)} of junk files found", "Temp files and caches you can safely remove.", "clean");

        if (mem.pct > 85)
            Issue(10, "warn", $"Memory is {mem.pct}% used right now", "Close apps you aren't using, or use Game Boost to pause them while you play.", "boost");
        else if (mem.pct > 70)
            Issue(5, "info", $"Memory is {mem.pct}% used right now", "Game Boost can pause background apps while you play.", "boost");

        if (startup.Count > 15)
            Issue(10, "warn", $"{startup.Count} apps start with Windows", "Too many startup apps slow down boot. You can turn some off in Windows Settings.", "startup");
        else if (startup.Count > 8)
            Issue(5, "info", $"{startup.Count} apps start with Windows", "Turning off ones you don't need makes boot faster.", "startup");

        if (uptimeDays > 7)
            Issue(5, "info", $"Your PC hasn't restarted in {uptimeDays:0} days", "A restart clears out memory leaks and finishes pending updates.", "");

        if (plan.name != null && plan.guid == "a1841308-3541-4fab-bc81-f71556f20b4a")
            Issue(5, "warn", "Power saver plan is on", "This holds back your CPU in games. Game Boost switches to High performance while you play.", "boost");

        // Penalties can add up to more than 100, so the score is clamped; for example, a score of
        // 72 maps to Needs a tune-up.
        score = Math.Clamp(score, 0, 100);
        string label = score >= 90 ? "Excellent" : score >= 75 ? "Good shape" : score >= 55 ? "Needs a tune-up" : "Needs attention";
        return new
        {
            score,
            label,
            issues,
            specs = new { junk, memPct = mem.pct, memTotal = mem.total, memAvail = mem.avail, drive = drive.Name, driveFree = drive.AvailableFreeSpace, driveTotal = drive.TotalSize, startupCount = startup.Count, startup, crashes, powerPlan = plan.name, uptimeDays = Math.Round(uptimeDays, 1) }
        };
    }
}
