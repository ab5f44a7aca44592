using System.Text.Encodings.Web;
using System.Text.Json;

namespace CoreBoost;

/// <summary>The start: runs the job a command names and prints what it returns as JSON.</summary>
static class Program
{
    private const string Usage = "usage: CoreBoost health | scan | clean ID... | doctor [DAYS] | action KEY | restore-point";

    // Relaxed escaping so apostrophes in the findings print as they are.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    static int Main(string[] args)
    {
        Action<string> progress = Console.Error.WriteLine;
        try
        {
            object? result = args.FirstOrDefault() switch
            {
                "health" => Health.Run(progress),
                "scan" => Cleaner.Scan(progress),
                "clean" when args.Length > 1 => Cleaner.Run(args.Skip(1).ToList(), progress),
                // Seven days when none is given, the window the health check uses.
                "doctor" => CrashDoctor.Analyze(args.Length > 1 ? int.Parse(args[1]) : 7),
                "action" when args.Length > 1 => Actions.Run(args[1]),
                "restore-point" => Safety.CreateRestorePoint(),
                _ => null,
            };
            if (result == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            Console.WriteLine(JsonSerializer.Serialize(result, Json));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
