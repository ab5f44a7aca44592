using System.Runtime.InteropServices;

namespace CoreBoost;

/// <summary>Size and emptying of the Recycle Bin via the shell, without its confirmation dialog.</summary>
internal static class RecycleBin
{
    /// <summary>
    /// The default layout aligns the 64-bit fields on 8 bytes as the shell does in a 64-bit process,
    /// so the cbSize sent to the shell matches the size it checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint flags);

    public static (long bytes, long count) Query()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        try { if (SHQueryRecycleBin(null, ref info) == 0) return (info.i64Size, info.i64NumItems); } catch { }
        return (0, 0);
    }

    public static bool Empty()
    {
        try
        {
            // Passing null as the root empties the bin on every drive.
            int hr = SHEmptyRecycleBin(IntPtr.Zero, null, 0x0001 | 0x0002 | 0x0004); // no dialog, no progress window, no sound
            // 0x8000FFFF counts as success so that an empty bin is not reported as a failure.
            return hr == 0 || hr == unchecked((int)0x8000FFFF); // 0x8000FFFF = already empty
        }
        catch { return false; }
    }
}
