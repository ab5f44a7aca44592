namespace CoreBoost;

/// <summary>Where the program keeps its own files: history in Data, clean logs and the program log in Logs.</summary>
internal static class Paths
{
    public static string Data => Folder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CoreBoost");

    public static string Logs => Folder(Data, "Logs");

    // CreateDirectory does nothing for a folder that already exists, so each read makes sure it is there.
    private static string Folder(string parent, string name) => Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
}
