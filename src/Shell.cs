using System.Diagnostics;

namespace CoreBoost;

/// <summary>Starts other programs: through the OS shell for pages and tools, or hidden with their output captured.</summary>
internal static class Shell
{
    /// <summary>Opens a URI, URL, folder or .cpl/.msc/.exe the way a double-click would.</summary>
    public static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// Runs a program without a window and returns its exit code with its output and error text.
    /// One that runs past timeoutMs is ended. One that cannot start gives -1 and the error's text
    /// instead of throwing, so callers can sort the text as they do a failed run's.
    /// </summary>
    public static (int code, string output) Run(string file, string args, int timeoutMs)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            // Both streams are read at once, so a program that fills one pipe cannot stall on it.
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs)) p.Kill(true);
            p.WaitForExit();
            return (p.ExitCode, output.Result + error.Result);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}
