namespace CoreBoost;

/// <summary>The program's own log, one time-stamped line per entry, for looking into what went wrong.</summary>
internal static class Log
{
    public static void Write(string text)
    {
        // A failed write is ignored, as in History.Add, so logging never stops the job it records.
        try { File.AppendAllText(Path.Combine(Paths.Logs, "coreboost.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}"); } catch { }
    }
}
