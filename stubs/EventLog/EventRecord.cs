// Stand-in for the Windows event log, used off Windows only: see EventLogReader.
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>One event, read from its Windows event XML.</summary>
public class EventRecord : IDisposable
{
    private readonly string? message;

    internal EventRecord(XElement e)
    {
        var system = e.Element("System");
        Id = (int?)system?.Element("EventID") ?? 0;
        ProviderName = (string?)system?.Element("Provider")?.Attribute("Name") ?? "";
        // SystemTime is UTC; the real reader hands out local time.
        TimeCreated = ((DateTime?)system?.Element("TimeCreated")?.Attribute("SystemTime"))?.ToLocalTime();
        Properties = e.Elements("EventData").Elements("Data").Select(d => new EventProperty(d.Value)).ToList();
        message = (string?)e.Element("RenderingInfo")?.Element("Message");
    }

    public int Id { get; }
    public string ProviderName { get; }
    public DateTime? TimeCreated { get; }
    public IList<EventProperty> Properties { get; }

    /// <summary>The rendered message, or null when the export holds none.</summary>
    public string? FormatDescription() => message;

    public void Dispose() { }
}
