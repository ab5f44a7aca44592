/*
 * Checks Cleaner's scan and clean jobs and Fmt.Bytes. The tests write files into the sandbox's
 * data and temp folders and read each job's result as the JSON the program prints. These folders
 * are shared for the whole run, so a file one test leaves behind shows up in another test's
 * totals.
 */
using System.Text.Json;

namespace CoreBoost.Tests;

/// <summary>Deep Clean's scan and clean jobs, on the sandbox's folders.</summary>
public class CleanerTests
{
    /// <summary>
    /// The scan's categories keyed by id; a repeated id would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, JsonElement> Rows() =>
        Sandbox.Json(Cleaner.Scan(_ => { })).GetProperty("categories").EnumerateArray()
            .ToDictionary(r => r.GetProperty("id").GetString()!);

    [Fact]
    public void ScanListsOldCrashDumpsAndKeepsFreshTempFiles()
    {
        var dump = Sandbox.WriteFile(Path.Combine(Sandbox.Data, "CrashDumps", "old.dmp"), 4096);
        // Dated three days back so the dump counts as old rather than fresh.
        File.SetLastWriteTime(dump, DateTime.Now.AddDays(-3));
        Sandbox.WriteFile(Path.Combine(Sandbox.Temp, "fresh.tmp"), 1000);

        var rows = Rows();
        // Deleted right after the scan because a leftover dump would also be freed by
        // CleanDeletesCrashDumpsAndLogsIt, turning its expected 2048 into 6144.
        File.Delete(dump);

        Assert.Equal(4096, rows["crash-dumps"].GetProperty("bytes").GetInt64());
        Assert.True(rows["crash-dumps"].GetProperty("on").GetBoolean());
        // fresh.tmp was written moments ago, so the user-temp row counts no files.
        Assert.Equal(0, rows["user-temp"].GetProperty("files").GetInt32());
    }

    [Fact]
    public void CleanDeletesCrashDumpsAndLogsIt()
    {
        var dump = Sandbox.WriteFile(Path.Combine(Sandbox.Data, "CrashDumps", "app.dmp"), 2048);

        var result = Sandbox.Json(Cleaner.Run(["crash-dumps"], _ => { }));

        Assert.False(File.Exists(dump));
        Assert.Equal(2048, result.GetProperty("freed").GetInt64());
        // 2048 bytes shows as "2 KB" because Fmt.Bytes divides by 1024.
        Assert.Contains(Directory.GetFiles(Paths.Logs, "clean-*.txt"),
            f => File.ReadAllText(f).Contains("App crash dumps: deleted 1 files (2 KB)"));
        Assert.Contains("|clean|Deep Clean freed 2 KB (1 files)", File.ReadAllText(Path.Combine(Paths.Data, "history.txt")));
    }

    [Fact]
    public void RecycleBinIsMeasuredAndEmptied()
    {
        // A trash folder under the sandbox's XDG_DATA_HOME: the deleted items sit in files, and
        // their records sit in info.
        var trash = Path.Combine(Sandbox.Data, "Trash");
        Sandbox.WriteFile(Path.Combine(trash, "files", "notes.txt"), 100);
        Sandbox.WriteFile(Path.Combine(trash, "files", "folder", "photo.jpg"), 50);
        Sandbox.WriteFile(Path.Combine(trash, "info", "notes.txt.trashinfo"), 10);
        Sandbox.WriteFile(Path.Combine(trash, "info", "folder.trashinfo"), 10);

        var row = Rows()["recycle"];
        // 150 is 100 + 50; the two 10-byte .trashinfo records are not counted.
        Assert.Equal(150, row.GetProperty("bytes").GetInt64());
        Assert.Equal(2, row.GetProperty("files").GetInt32());

        var result = Sandbox.Json(Cleaner.Run(["recycle"], _ => { }));
        Assert.Equal(150, result.GetProperty("freed").GetInt64());
        // GetFileSystemEntries would throw on a missing folder, so this also checks that the files
        // folder itself is kept and only emptied.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "files")));
    }

    [Fact]
    public void BytesDivideBy1024AndKeepPlainBytesWhole()
    {
        // 1536 / 1024 gives 1.5; 500 is under 1024, so it stays in bytes with no decimal.
        Assert.Equal("1.5 KB", Fmt.Bytes(1536));
        Assert.Equal("500 B", Fmt.Bytes(500));
    }
}
