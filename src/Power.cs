using System.Text.RegularExpressions;

namespace CoreBoost;

/// <summary>Windows' power plans.</summary>
internal static class Power
{
    /// <summary>
    /// The active plan from a line such as
    /// "Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced)", with the GUID in
    /// lower case; (null, null) when it cannot be read.
    /// </summary>
    public static (string? name, string? guid) Active()
    {
        var (code, output) = Shell.Run("powercfg", "/getactivescheme", 10_000);
        var m = Regex.Match(output, @"([0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})\s+\((.+)\)");
        return code == 0 && m.Success ? (m.Groups[2].Value, m.Groups[1].Value.ToLowerInvariant()) : (null, null);
    }
}
