// Stand-in for the Windows event log, used off Windows only: see EventLogReader.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>One EventData value of an event.</summary>
public class EventProperty(object? value)
{
    public object? Value { get; } = value;
}
