// Stand-in for the Windows event log, used off Windows only. It reads events that a user exported
// from Windows (wevtutil qe System /f:RenderedXml /e:Events) from <log name>.xml in
// the folder named by EVENTLOG_DIR, and applies the query's XPath to them.
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>Reads the events that a query selects, one at a time.</summary>
public class EventLogReader : IDisposable
{
    private readonly Queue<XElement> events;

    public EventLogReader(EventLogQuery query)
    {
        var file = query.PathType == PathType.FilePath ? query.Path
            : Path.Combine(Environment.GetEnvironmentVariable("EVENTLOG_DIR") ?? ".", query.Path + ".xml");
        // A missing file throws here, as the real reader does for a log it cannot open.
        var doc = XDocument.Load(file);
        // The queries name elements without a namespace, so the event namespace is dropped.
        foreach (var el in doc.Descendants())
        {
            el.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            el.Name = el.Name.LocalName;
        }
        // The query's leading * steps from <Events> to each <Event> and keeps those that match.
        var matched = doc.Root!.XPathSelectElements(query.Query, new EventQueryContext());
        events = new Queue<XElement>(query.ReverseDirection ? matched.Reverse() : matched);
    }

    /// <summary>The next event, or null after the last.</summary>
    public EventRecord? ReadEvent() => events.TryDequeue(out var e) ? new EventRecord(e) : null;

    public void Dispose() { }
}
