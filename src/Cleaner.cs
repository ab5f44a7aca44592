/*
 * Defines the junk categories the cleaner knows, then measures or deletes their files. Each
 * category's Roots function finds its existing folders when called. Files walks those folders and
 * yields only files older than the category's MinAge; Measure totals them for QuickJunkTotal and
 * Scan, and Run deletes them before pruning empty folders. The Recycle Bin category has no roots
 * and goes through RecycleBin.Query and RecycleBin.Empty instead. Run writes one log file and one
 * History entry after all chosen categories are done.
 */
namespace CoreBoost;

/// <summary>
/// Deep clean junk: temp folders, app and browser caches, crash dumps, the recycle bin.
/// In the temp folders, anything used in the last 24 hours is kept. Files that are locked
/// or in use are skipped, and anything it skips gets tried again next time.
/// </summary>
internal static class Cleaner
{
    /// <summary>
    /// One cleanable group of folders; Id is what Scan reports and what Run matches the caller's
    /// ids against.
    /// </summary>
    public sealed class Category
    {
        public string Id;
        public string Group;
        public string Name;
        public string Note;
        public bool NeedsAdmin;
        public bool IsRecycleBin;
        /// <summary>
        /// Decides whether QuickJunkTotal counts the category and whether Scan pre-ticks it.
        /// </summary>
        public bool DefaultOn = true;
        /// <summary>
        /// Files newer than this, by write or creation time, are kept; zero keeps nothing back.
        /// </summary>
        public TimeSpan MinAge = TimeSpan.Zero;
        /// <summary>
        /// Process names that Running checks for Scan's running flag; the first one also selects
        /// runningName.
        /// </summary>
        public string[] RunningApps = Array.Empty<string>();
        /// <summary>
        /// Called afresh on every use, so folders that appear or vanish between Scan and Run are
        /// picked up; the default returns no roots.
        /// </summary>
        public Func<List<string>> Roots = () => new();
    }

    /// <summary>
    /// Mutable totals filled in by Measure.
    /// </summary>
    private sealed class Stat { public long Bytes; public int Files; }

    /// <summary>
    /// Folder names looked for in a Chromium user data folder and in each of its direct subfolders.
    /// </summary>
    private static readonly string[] ChromiumCacheNames =
    {
        "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache",
        "DawnWebGPUCache", "GrShaderCache", "ShaderCache"
    };

    /// <summary>
    /// List order is the order Scan reports and Run cleans in, whatever order the ids arrive in.
    /// </summary>
    public static readonly List<Category> Categories = new()
    {
        new Category { Id = "user-temp", Group = "Windows", Name = "Temporary files (your account)",
            Note = "Leftovers from installers and apps. Files used in the last 24 hours are kept.",
            MinAge = TimeSpan.FromHours(24), Roots = () => Existing(Path.GetTempPath()) },
        new Category { Id = "win-temp", Group = "Windows", Name = "Temporary files (Windows)",
            Note = "Windows' own temp folder. Files used in the last 24 hours are kept.",
            MinAge = TimeSpan.FromHours(24), NeedsAdmin = true, Roots = () => Existing(Path.Combine(WinDir, "Temp")) },
        new Category { Id = "crash-dumps", Group = "Windows", Name = "App crash dumps",
            Note = "Memory snapshots saved when apps crash. Crash Doctor reads Windows' event log, not these.",
            Roots = () => Existing(Path.Combine(Local, "CrashDumps")) },
        new Category { Id = "wer", Group = "Windows", Name = "Windows error reports",
            Note = "Copies of crash reports already sent to Microsoft.",
            Roots = () => Existing(Path.Combine(Local, @"Microsoft\Windows\WER\ReportArchive"),
                                   Path.Combine(Local, @"Microsoft\Windows\WER\ReportQueue"),
                                   Path.Combine(ProgramData, @"Microsoft\Windows\WER\ReportArchive"),
                                   Path.Combine(ProgramData, @"Microsoft\Windows\WER\ReportQueue")) },
        new Category { Id = "wu-download", Group = "Windows", Name = "Windows Update download cache",
            Note = "Installer files for updates that are already installed. Off by default; skip it if an update is installing right now.",
            DefaultOn = false, NeedsAdmin = true, Roots = () => Existing(Path.Combine(WinDir, @"SoftwareDistribution\Download")) },

        new Category { Id = "chrome", Group = "Browsers", Name = "Google Chrome cache",
            Note = "Saved copies of web pages and images. Your passwords, cookies, history and tabs are not touched.",
            RunningApps = new[] { "chrome" }, Roots = () => ChromiumCaches(Path.Combine(Local, @"Google\Chrome\User Data")) },
        new Category { Id = "edge", Group = "Browsers", Name = "Microsoft Edge cache",
            Note = "Saved copies of web pages and images. Passwords, cookies and history are not touched.",
            RunningApps = new[] { "msedge" }, Roots = () => ChromiumCaches(Path.Combine(Local, @"Microsoft\Edge\User Data")) },
        new Category { Id = "brave", Group = "Browsers", Name = "Brave cache",
            Note = "Saved copies of web pages and images. Passwords, cookies and history are not touched.",
            RunningApps = new[] { "brave" }, Roots = () => ChromiumCaches(Path.Combine(Local, @"BraveSoftware\Brave-Browser\User Data")) },
        new Category { Id = "opera", Group = "Browsers", Name = "Opera and Opera GX cache",
            Note = "Saved copies of web pages and images. Passwords, cookies and history are not touched.",
            RunningApps = new[] { "opera" }, Roots = () =>
                { return new[] { Path.Combine(Local, @"Opera Software\Opera Stable"), Path.Combine(Local, @"Opera Software\Opera GX Stable"),
                                 Path.Combine(Roaming, @"Opera Software\Opera Stable"), Path.Combine(Roaming, @"Opera Software\Opera GX Stable") }
                    .SelectMany(ChromiumCaches).Distinct().ToList(); } },
        new Category { Id = "vivaldi", Group = "Browsers", Name = "Vivaldi cache",
            Note = "Saved copies of web pages and images.",
            RunningApps = new[] { "vivaldi" }, Roots = () => ChromiumCaches(Path.Combine(Local, @"Vivaldi\User Data")) },
        new Category { Id = "firefox", Group = "Browsers", Name = "Firefox cache",
            Note = "Saved copies of web pages and images. Passwords, cookies and history are not touched.",
            RunningApps = new[] { "firefox" }, Roots = () => FirefoxCaches() },

        new Category { Id = "steam", Group = "Games and launchers", Name = "Steam web cache",
            Note = "The store and community pages Steam saved. Your games and saves are not touched.",
            RunningApps = new[] { "steam", "steamwebhelper" }, Roots = () =>
            { var r = Existing(Path.Combine(Local, @"Steam\htmlcache"));
              // Steam folder from the registry or the default install folder; when both fail it is
              // null and only the local htmlcache is used.
              var s = SteamPath();
              if (s != null) r.AddRange(Existing(Path.Combine(s, @"appcache\httpcache")));
              return r; } },
        new Category { Id = "epic", Group = "Games and launchers", Name = "Epic Games Launcher cache",
            Note = "Store page cache and old logs. Games and saves are not touched.",
            RunningApps = new[] { "EpicGamesLauncher", "EpicWebHelper" }, Roots = () =>
            { var d = Path.Combine(Local, @"EpicGamesLauncher\Saved"); var r = new List<string>();
              // Only subfolders whose names start with webcache are taken; if listing them fails
              // they are dropped, but Logs is still added.
              if (Directory.Exists(d)) { try { r.AddRange(Directory.GetDirectories(d, "webcache*")); } catch { } r.AddRange(Existing(Path.Combine(d, "Logs"))); }
              return r; } },
        new Category { Id = "battlenet", Group = "Games and launchers", Name = "Battle.net cache",
            Note = "Launcher web cache. Games and saves are not touched.",
            RunningApps = new[] { "Battle.net" }, Roots = () =>
                Existing(Path.Combine(Local, @"Battle.net\BrowserCaches"), Path.Combine(Local, @"Battle.net\Cache"),
                         Path.Combine(ProgramData, @"Battle.net\Agent\Logs")) },
        new Category { Id = "discord", Group = "Games and launchers", Name = "Discord cache",
            Note = "Images and videos Discord saved from chats. Messages and settings are not touched.",
            RunningApps = new[] { "Discord" }, Roots = () =>
                new[] { "discord", "discordptb", "discordcanary" }
                    .SelectMany(d => Existing(Path.Combine(Roaming, d, "Cache"), Path.Combine(Roaming, d, "Code Cache"),
                                              Path.Combine(Roaming, d, "GPUCache"))).ToList() },
        new Category { Id = "shader", Group = "Games and launchers", Name = "Graphics shader caches",
            Note = "Off by default. Games rebuild these, so the first launch after cleaning can stutter. Only clean after a driver update if a game looks glitchy.",
            DefaultOn = false, Roots = () => Existing(
                Path.Combine(Local, @"NVIDIA\DXCache"), Path.Combine(Local, @"NVIDIA\GLCache"), Path.Combine(Local, @"NVIDIA Corporation\NV_Cache"),
                Path.Combine(Local, @"AMD\DxCache"), Path.Combine(Local, @"AMD\DxcCache"), Path.Combine(Local, @"AMD\VkCache"), Path.Combine(Local, @"AMD\GLCache"),
                Path.Combine(Local, @"D3DSCache"), Path.Combine(Local, @"Intel\ShaderCache")) },

        new Category { Id = "recycle", Group = "Recycle Bin", Name = "Empty the Recycle Bin",
            Note = "Off by default. Files in the Recycle Bin are gone for good after this.",
            DefaultOn = false, IsRecycleBin = true },
    };

    /// <summary>
    /// Special folders are read again on each access rather than cached.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    private static string WinDir => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Filters the given paths down to directories that exist right now, so a missing folder simply
    /// yields no root.
    /// </summary>
    private static List<string> Existing(params string[] p) => p.Where(Directory.Exists).ToList();

    /// <summary>Every Chromium cache folder in a browser's user data folder and in its profile folders.</summary>
    private static List<string> ChromiumCaches(string userData)
    {
        var found = new List<string>();
        if (!Directory.Exists(userData)) return found;
        foreach (var name in ChromiumCacheNames)
        {
            var p = Path.Combine(userData, name);
            if (Directory.Exists(p)) found.Add(p);
        }
        try
        {
            // Only one level deep, which reaches profile folders; e.g. User Data\Default\Cache and
            // User Data\Profile 1\Code Cache are both found.
            foreach (var dir in Directory.GetDirectories(userData))
                foreach (var name in ChromiumCacheNames)
                {
                    var p = Path.Combine(dir, name);
                    if (Directory.Exists(p) && !found.Contains(p)) found.Add(p);
                }
        }
        catch { /* locked folder */ }
        return found;
    }

    private static List<string> FirefoxCaches()
    {
        var found = new List<string>();
        var profiles = Path.Combine(Local, @"Mozilla\Firefox\Profiles");
        if (!Directory.Exists(profiles)) return found;
        try
        {
            // Every subfolder of Profiles is treated as a profile, and cache2, startupCache and
            // thumbnails are taken from each where present.
            foreach (var prof in Directory.GetDirectories(profiles))
                foreach (var sub in new[] { "cache2", "startupCache", "thumbnails" })
                    if (Directory.Exists(Path.Combine(prof, sub))) found.Add(Path.Combine(prof, sub));
        }
        catch { }
        return found;
    }

    private static string? SteamPath()
    {
        try
        {
            // Read from the current user's hive; any registry error falls through to the default
            // folder.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var p = key?.GetValue("SteamPath")?.ToString();
            // The stored value may use forward slashes, so they are turned into backslashes before
            // paths are combined with it.
            if (!string.IsNullOrEmpty(p)) return p.Replace('/', '\\');
        }
        catch { }
        // Fallback is a Steam folder under Program Files (x86), used only if it exists.
        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        return Directory.Exists(fallback) ? fallback : null;
    }

    /// <summary>
    /// Shared walk settings: recurse, skip folders that deny access instead of throwing, and never
    /// follow reparse points, so junctions or links cannot lead the walk outside a cache root.
    /// </summary>
    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true, IgnoreInaccessible = true,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Offline | FileAttributes.Device,
    };

    /// <summary>Files in a category that are actually eligible: not newer than the category's minimum age.</summary>
    private static IEnumerable<FileInfo> Files(Category c)
    {
        // Cutoff is fixed once per call; with MinAge of 24 hours and a call at 12:00, a file last
        // written at 13:00 the day before is kept, one written at 11:00 that day is yielded.
        var cutoff = DateTime.Now - c.MinAge;
        foreach (var root in c.Roots())
        {
            DirectoryInfo di;
            try
            {
                di = new DirectoryInfo(root);
                // A root that is itself a junction or link is skipped entirely.
                if (!di.Exists || di.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            }
            catch { continue; }
            IEnumerable<FileInfo> all;
            try { all = di.EnumerateFiles("*", Walk); } catch { continue; }
            // The enumerator is driven by hand because C# allows no yield return inside a try
            // block with a catch, and MoveNext can throw mid-walk; such an error ends this root
            // and moves on to the next.
            using var it = all.GetEnumerator();
            while (true)
            {
                FileInfo f;
                try { if (!it.MoveNext()) break; f = it.Current; } catch { break; }
                bool fresh;
                // With MinAge zero nothing is fresh and every file is yielded; otherwise either
                // timestamp past the cutoff keeps the file, and a timestamp that cannot be read
                // also keeps it.
                try { fresh = c.MinAge > TimeSpan.Zero && (f.LastWriteTime > cutoff || f.CreationTime > cutoff); }
                catch { fresh = true; }
                if (!fresh) yield return f;
            }
        }
    }

    private static Stat Measure(Category c)
    {
        var s = new Stat();
        // Recycle Bin size comes from the shell, not from walking folders.
        if (c.IsRecycleBin)
        {
            var (bytes, count) = RecycleBin.Query();
            s.Bytes = bytes; s.Files = (int)count;
            return s;
        }
        foreach (var f in Files(c))
            try { s.Bytes += f.Length; s.Files++; } catch { }
        return s;
    }

    /// <summary>
    /// True if any listed process is running; a name whose lookup throws counts as not running, and
    /// a category with no names is never running.
    /// </summary>
    private static bool Running(Category c) => c.RunningApps.Any(n =>
    {
        // Process objects are disposed at once since only their count matters.
        try { var p = System.Diagnostics.Process.GetProcessesByName(n); bool r = p.Length > 0; foreach (var x in p) x.Dispose(); return r; }
        catch { return false; }
    });

    /// <summary>
    /// Display names keyed by the first entry of a category's RunningApps.
    /// </summary>
    private static readonly Dictionary<string, string> Friendly = new()
    {
        ["chrome"] = "Chrome", ["msedge"] = "Edge", ["brave"] = "Brave", ["opera"] = "Opera",
        ["vivaldi"] = "Vivaldi", ["firefox"] = "Firefox", ["steam"] = "Steam",
        ["EpicGamesLauncher"] = "Epic Games Launcher", ["Battle.net"] = "Battle.net", ["Discord"] = "Discord",
    };

    /// <summary>Total bytes for the default-on categories the user can actually clean.</summary>
    public static long QuickJunkTotal()
    {
        // Categories needing elevation are left out when the process is not elevated, since Run
        // would skip them too.
        bool admin = SysInfo.IsAdmin;
        long total = 0;
        // Categories are measured concurrently, so the shared total is added to with
        // Interlocked.Add rather than +=.
        Parallel.ForEach(Categories.Where(c => c.DefaultOn && (!c.NeedsAdmin || admin)),
            c => Interlocked.Add(ref total, Measure(c).Bytes));
        return total;
    }

    /// <summary>
    /// Walks every category in list order, reporting progress before each, and returns the admin
    /// flag with one entry per listed category.
    /// </summary>
    public static object Scan(Action<string> progress)
    {
        bool admin = SysInfo.IsAdmin;
        var list = new List<object>();
        foreach (var c in Categories)
        {
            progress("Scanning " + c.Name.ToLowerInvariant());
            // True when the category needs elevation this process lacks; such a category is shown
            // with zero size and is never pre-ticked.
            bool needsAdmin = c.NeedsAdmin && !admin;
            // Without admin, Windows' own locations cannot be measured (the folders are locked), so do not pretend they are clean.
            var s = needsAdmin ? new Stat() : Measure(c);
            // Hidden only when it has no files and no existing root folder; the Recycle Bin and
            // elevation-blocked categories are always listed, and existing but empty folders still
            // show.
            if (!c.IsRecycleBin && s.Files == 0 && !needsAdmin && c.Roots().Count == 0) continue;
            list.Add(new
            {
                c.Id, c.Group, c.Name, c.Note, bytes = s.Bytes, files = s.Files,
                on = c.DefaultOn && !needsAdmin && s.Bytes > 0,
                needsAdmin, running = Running(c),
                runningName = Friendly.GetValueOrDefault(c.RunningApps.FirstOrDefault() ?? "", c.RunningApps.FirstOrDefault()),
            });
        }
        return new { admin, categories = list };
    }

    /// <summary>
    /// Cleans the categories whose Id is in ids, in Categories order, so a repeated id cleans once
    /// and an unknown id is ignored; returns totals and one result per cleaned category.
    /// </summary>
    public static object Run(List<string> ids, Action<string> progress)
    {
        bool admin = SysInfo.IsAdmin;
        long freed = 0;
        int deleted = 0, skipped = 0;
        var results = new List<object>();
        // Log header; each cleaned category adds a line and the total goes last.
        var log = new List<string> { $"CoreBoost Deep Clean {DateTime.Now:yyyy-MM-dd HH:mm:ss}" };

        foreach (var c in Categories.Where(c => ids.Contains(c.Id)))
        {
            // Without elevation these are dropped with no result entry and no log line.
            if (c.NeedsAdmin && !admin) continue;
            progress("Cleaning " + c.Name.ToLowerInvariant());
            long cFreed = 0; int cDel = 0, cSkip = 0;
            if (c.IsRecycleBin)
            {
                // Size is read before emptying because it is gone afterwards; if emptying fails
                // every item counts as skipped.
                var (bytes, count) = RecycleBin.Query();
                if (RecycleBin.Empty()) { cFreed = bytes; cDel = (int)count; }
                else cSkip = (int)count;
            }
            else
            {
                // The walk is collected into a list first, so no file is deleted while the
                // directory enumeration is still running.
                foreach (var f in Files(c).ToList())
                {
                    try
                    {
                        // Length is taken before Delete, and bytes and count are added only once
                        // Delete succeeds.
                        long len = f.Length;
                        // FileInfo.Delete throws on a read-only file, so the flag is cleared
                        // first.
                        if (f.Attributes.HasFlag(FileAttributes.ReadOnly)) f.Attributes &= ~FileAttributes.ReadOnly;
                        f.Delete();
                        cFreed += len; cDel++;
                    }
                    catch { cSkip++; } // locked or in use: skip, try again next clean
                }
                // Roots are resolved again and empty folders pruned with the same age rule, so
                // recently created folders survive.
                foreach (var root in c.Roots()) RemoveEmptyDirs(root, c.MinAge);
            }
            freed += cFreed; deleted += cDel; skipped += cSkip;
            results.Add(new { id = c.Id, name = c.Name, freed = cFreed, deleted = cDel, skipped = cSkip });
            log.Add($"{c.Name}: deleted {cDel} files ({Fmt.Bytes(cFreed)}), skipped {cSkip} in use");
        }
        log.Add("Total freed: " + Fmt.Bytes(freed));
        // Log file is named by the time to the second; a write failure is ignored so the result is
        // still returned.
        try { File.WriteAllLines(Path.Combine(Paths.Logs, $"clean-{DateTime.Now:yyyyMMdd-HHmmss}.txt"), log); } catch { }
        // One summary line in History per run, even when nothing was freed.
        History.Add("clean", $"Deep Clean freed {Fmt.Bytes(freed)} ({deleted} files)");
        return new { freed, deleted, skipped, results };
    }

    /// <summary>
    /// Deletes empty subfolders under root but never root itself; any error is swallowed.
    /// </summary>
    private static void RemoveEmptyDirs(string root, TimeSpan minAge)
    {
        try
        {
            var di = new DirectoryInfo(root);
            if (!di.Exists) return;
            // Longest paths first so children come before parents; e.g. A\B\C goes before A\B, and
            // if C was all B held, B is then empty and removed too. The list is taken up front
            // because folders are deleted during the loop.
            foreach (var d in di.EnumerateDirectories("*", Walk).OrderByDescending(x => x.FullName.Length).ToList())
                try
                {
                    // Folders created within minAge are kept, in line with the file age rule.
                    if (minAge > TimeSpan.Zero && d.CreationTime > DateTime.Now - minAge) continue;
                    // Non-recursive delete, so a folder that gained content since the check throws
                    // and is skipped.
                    if (!d.EnumerateFileSystemInfos().Any()) d.Delete(false);
                }
                catch { }
        }
        catch { }
    }
}
