/*
 * Formats a byte count with 1024-based units, up to TB.
 */
namespace CoreBoost;

/// <summary>Byte-size formatting shared by the tools.</summary>
static class Fmt
{
    public static string Bytes(long b)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = b;
        int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        // Values under 1024 print the raw count; 1536 divides once, giving 1.5 KB.
        return i == 0 ? $"{b} B" : $"{v:0.#} {u[i]}";
    }
}
