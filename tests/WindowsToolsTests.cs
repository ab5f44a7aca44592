/*
 * Checks Actions.Run, Safety.CreateRestorePoint and Shell.Run, each fact on its own.
 */
namespace CoreBoost.Tests;

/// <summary>The one-click Windows tools and the restore point, through the stand-ins for Windows' shell and PowerShell.</summary>
public class WindowsToolsTests
{
    [Fact]
    public void KnownActionOpensAndUnknownThrows()
    {
        Assert.True(Sandbox.Json(Actions.Run("winupdate")).GetProperty("ok").GetBoolean());
        // An unknown key throws, and Program.Main turns that into the message on stderr and exit
        // code 1.
        Assert.Equal("Unknown action", Assert.Throws<InvalidOperationException>(() => Actions.Run("format-c")).Message);
    }

    [Fact]
    public void RestorePointIsCreatedWhenElevated()
    {
        var result = Sandbox.Json(Safety.CreateRestorePoint());

        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Restore point created", result.GetProperty("message").GetString());
    }

    [Fact]
    public void RunReportsAProgramThatCannotStartOrRunsTooLong()
    {
        // A program that cannot start gives -1 along with the error's text instead of throwing.
        var (missing, text) = Shell.Run("no-such-program", "", 5_000);
        Assert.NotEqual(0, missing);
        Assert.NotEmpty(text);

        // With a 200 ms limit, the 30-second sleep is killed, so its exit code is not 0.
        Assert.NotEqual(0, Shell.Run("sleep", "30", 200).code);
    }
}
