/*
 * Appends each action as one time|kind|text line to history.txt under the data folder; write
 * errors are silently ignored.
 */
namespace CoreBoost;

/// <summary>Timeline of past actions, kept between sessions.</summary>
internal static class History
{
    private static readonly string FilePath = Path.Combine(Paths.Data, "history.txt");

    public static void Add(string kind, string text)
    {
        try { File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm}|{kind}|{text}{Environment.NewLine}"); } catch { }
    }
}
