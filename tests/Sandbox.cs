using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

// The sandbox's folders are set once for the whole run, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoreBoost.Tests;

/// <summary>
/// Points the user's data and temp folders at a fresh temporary folder before any of the
/// program's classes is touched, so no test reaches the real ones.
/// </summary>
static class Sandbox
{
    public static readonly string Root = Directory.CreateTempSubdirectory("coreboost-tests-").FullName;
    public static readonly string Data = Path.Combine(Root, "data");
    public static readonly string Temp = Path.Combine(Root, "temp");

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int NativeSetEnv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Init()
    {
        // Off Windows, GetFolderPath gives "" for a folder that does not exist yet.
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Temp);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("TMPDIR", Temp);
        // The Recycle Bin stand-in is native code, which does not see .NET's copy of the environment.
        NativeSetEnv("XDG_DATA_HOME", Data, 1);
    }

    /// <summary>A job's result as the program prints it.</summary>
    public static JsonElement Json(object result) => JsonSerializer.SerializeToElement(result, JsonSerializerOptions.Web);

    public static string WriteFile(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }
}
