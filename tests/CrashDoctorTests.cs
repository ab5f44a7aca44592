/*
 * Writes System and Application event exports into the sandbox and points the stub reader at them
 * through EVENTLOG_DIR. The tests then check what CrashDoctor.Analyze and CountRecent make of
 * those events. Each event is dated relative to now, so the seven-day window and the gaps between
 * events stay the same whenever the tests run. Results are read back as the printed JSON, with
 * findings keyed by their key.
 */
using System.Text.Json;

namespace CoreBoost.Tests;

/// <summary>Crash Doctor and the health check's crash counts, over event files exported into the sandbox.</summary>
public class CrashDoctorTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the files are rewritten with fresh times
    /// before every test.
    /// </summary>
    public CrashDoctorTests()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Sandbox.Root, "events")).FullName;
        // This variable is process-wide, which the sandbox's one-test-at-a-time rule keeps from
        // clashing; the stub reader looks for <log name>.xml in this folder.
        Environment.SetEnvironmentVariable("EVENTLOG_DIR", dir);
        // System as wevtutil exports it, in the event namespace; Application without it.
        File.WriteAllText(Path.Combine(dir, "System.xml"), "<Events>" + string.Concat(
            Event("Microsoft-Windows-WER-SystemErrorReporting", 1001, TimeSpan.FromHours(3),
                "The computer has rebooted from a bugcheck.  The bugcheck was: 0x00000116 (0xffffa10b4c5e3010, 0xfffff8061ce4e3a0)."),
            Event("Microsoft-Windows-Kernel-Power", 41, TimeSpan.FromMinutes(170), null, "0"),
            Event("Microsoft-Windows-Kernel-Power", 41, TimeSpan.FromHours(2), null, "0"),
            Event("Display", 4101, TimeSpan.FromHours(1), "Display driver nvlddmkm stopped responding and has successfully recovered."),
            Event("Display", 4101, TimeSpan.FromDays(8), "Display driver nvlddmkm stopped responding and has successfully recovered."),
            Event("Microsoft-Windows-Other", 41, TimeSpan.FromMinutes(30), null))
            .Replace("<Event>", "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'>") + "</Events>");
        // A single Application Error 1000 crash of game.exe in nvwgf2umx.dll; the test expects
        // both names in the finding's key.
        File.WriteAllText(Path.Combine(dir, "Application.xml"), "<Events>" +
            Event("Application Error", 1000, TimeSpan.FromMinutes(10), null,
                "game.exe", "1.0.0.0", "65a1b2c3", "nvwgf2umx.dll", "31.0.15.5222", "65a1b2c4", "c0000005", "0x1a2b3c") + "</Events>");
    }

    /// <summary>
    /// Builds one event's XML. SystemTime is now minus ago, in round-trip form, and each data value
    /// becomes a Data element. A null message leaves RenderingInfo out.
    /// </summary>
    private static string Event(string provider, int id, TimeSpan ago, string? message, params string[] data) =>
        $"<Event><System><Provider Name='{provider}'/><EventID>{id}</EventID><TimeCreated SystemTime='{DateTime.UtcNow - ago:o}'/></System>" +
        $"<EventData>{string.Concat(data.Select(d => $"<Data>{d}</Data>"))}</EventData>" +
        (message == null ? "" : $"<RenderingInfo Culture='en-US'><Message>{message}</Message></RenderingInfo>") + "</Event>";

    /// <summary>
    /// Findings keyed by key; a repeated key would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, JsonElement> Findings(JsonElement result) =>
        result.GetProperty("findings").EnumerateArray().ToDictionary(f => f.GetProperty("key").GetString()!);

    [Fact]
    public void AnalyzeExplainsBlueScreensAndAppCrashesBadFirst()
    {
        var result = Sandbox.Json(CrashDoctor.Analyze(7));

        // Bad findings newest first, then the warning, though the app crash is the newest event.
        Assert.Equal(["tdr", "power", "bsod-116", "app-game.exe-nvwgf2umx.dll"],
            result.GetProperty("findings").EnumerateArray().Select(f => f.GetProperty("key").GetString()));
        var findings = Findings(result);
        // The 0x116 in the bugcheck message gives both the key bsod-116 and the stop code's name
        // in the title.
        Assert.Equal("Blue screen: VIDEO_TDR_FAILURE", findings["bsod-116"].GetProperty("title").GetString());
        Assert.Contains("Install the latest graphics driver from your GPU maker (a clean install is best).",
            findings["bsod-116"].GetProperty("fixes").EnumerateArray().Select(f => f.GetString()));
        // The faulting module is expected to be named as NVIDIA's driver, and the exception code
        // c0000005 is expected to be spelled out.
        var app = findings["app-game.exe-nvwgf2umx.dll"].GetProperty("plain").GetString()!;
        Assert.StartsWith("The crash happened inside the NVIDIA graphics driver.", app);
        Assert.Contains("(access violation)", app);
    }

    [Fact]
    public void RestartsNearABlueScreenAndEventsOutsideTheWindowAreLeftOut()
    {
        // The blue screen is 180 minutes old and the restarts are 170 and 120 minutes old, so only
        // the first restart falls within minutes of it. The event 41 from another provider is not
        // counted either.
        var findings = Findings(Sandbox.Json(CrashDoctor.Analyze(7)));

        // Of the two Kernel-Power restarts, the one 10 minutes after the blue screen is the same crash.
        Assert.Equal(1, findings["power"].GetProperty("count").GetInt32());
        // The driver reset 8 days ago is older than the 7 days asked for.
        Assert.Equal(1, findings["tdr"].GetProperty("count").GetInt32());
    }

    [Fact]
    public void CountRecentCountsEachKindOfCrash()
    {
        // The expected counts come only from the constructor's events that fall within the 7 days.
        Assert.Equal(new CrashDoctor.Counts(1, 2, 1, 1, 0), CrashDoctor.CountRecent(7));
    }
}
