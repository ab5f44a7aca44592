// Stand-in for the Windows event log, used off Windows only: see EventLogReader.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>A log or event file and the XPath query that picks its events.</summary>
public class EventLogQuery(string path, PathType pathType, string query)
{
    internal string Path { get; } = path;
    internal PathType PathType { get; } = pathType;
    internal string Query { get; } = query;

    /// <summary>Newest event first.</summary>
    public bool ReverseDirection { get; set; }
}
