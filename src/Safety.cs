/*
 * Creates a System Restore point through PowerShell's Checkpoint-Computer, only when running as
 * administrator, and turns the outcome into an ok flag and a message for the user. Failures are
 * sorted by matching text in the command output.
 */
namespace CoreBoost;

/// <summary>The "you can always undo this" affordance: a real Windows restore point before
/// tweaks.</summary>
static class Safety
{
    public static object CreateRestorePoint()
    {
        if (!SysInfo.IsAdmin)
            return new { ok = false, message = "Creating a restore point needs administrator rights. Use \"Restart as administrator\" first." };

        // -WarningAction Stop turns a warning into a failure, so a checkpoint that gets skipped
        // shows up as a nonzero code and not as success.
        var (code, output) = Shell.Run("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Checkpoint-Computer -Description 'CoreBoost' -RestorePointType MODIFY_SETTINGS -WarningAction Stop -ErrorAction Stop\"",
            180_000);
        // The exit code and trimmed output are logged before they are sorted, so every attempt
        // leaves a record.
        Log.Write($"Restore point: code {code} {output.Trim()}");

        if (code == 0)
            return new { ok = true, message = "Restore point created. You can roll Windows back to this moment from System Restore." };

        // Windows only allows one per 24h. That still leaves the user protected.
        if (output.Contains("1440") || output.Contains("past") || output.Contains("frequency", StringComparison.OrdinalIgnoreCase))
            return new { ok = false, message = "Windows only allows one restore point per day, and one already exists from the last 24 hours. You're covered." };

        // This check runs after the frequency match, so output that matches both is reported as
        // the daily limit.
        if (output.Contains("disabled", StringComparison.OrdinalIgnoreCase) || output.Contains("0x80042306") || output.Contains("service", StringComparison.OrdinalIgnoreCase))
            return new { ok = false, message = "System Restore is turned off on this PC. Turn it on in Windows: search \"Create a restore point\", pick your C: drive, Configure, Turn on." };

        return new { ok = false, message = "Windows couldn't create a restore point: " + output.Trim() };
    }
}
