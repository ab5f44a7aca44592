// Stand-in for the Windows event log, used off Windows only: see EventLogReader.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>Whether a query's path names a log or an exported event file.</summary>
public enum PathType
{
    LogName = 1,
    FilePath = 2,
}
