/*
 * Drives the built tool through its command line and checks what it prints and the ZIP it leaves
 * behind. Help alone writes nothing, bad arguments fall back to defaults, a normal run writes a
 * marker plus one JSON document per module, and included folders are copied into the archive.
 * Windows-only sections must come out empty on this platform.
 */
namespace ClientInformationTool.Tests;

using System.Text.Json;

/// <summary>
/// The tool's command line and the ZIP it writes, through the built program.
/// </summary>
public class ProgramTests
{
    private const string Usage = "ClientInformationTool.exe <options> [output]";

    /// <summary>
    /// The archive name the tool writes, built from the local date in yyyy-MM-dd form when the
    /// class loads.
    /// </summary>
    private static readonly string Zip = $"ClientInformation ({DateTime.Now:yyyy-MM-dd}).zip";

    [Fact]
    public void HelpPrintsUsageAndEndsWithoutZIP()
    {
        var run = new ToolRun();

        var output = run.Run("--help");

        Assert.Contains(Usage, output);
        // Help ends without the key prompt, so ToolRun sends no key, and nothing at all is written
        // under the working folder.
        Assert.DoesNotContain("Press any key", output);
        Assert.Empty(Directory.GetFiles(run.Work, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void WrongCommandLineShowsHelpAndCollectsIntoWorkingDirectory()
    {
        var run = new ToolRun();

        // An unknown argument makes the tool drop the whole command line, including the
        // destination out, and collect into the working directory.
        var output = run.Run("--bogus", "out");

        Assert.Contains("Error: Unknown argument '--bogus'!", output);
        Assert.Contains(Usage, output);
        Assert.Contains("Operating with default settings...", output);
        Assert.True(File.Exists(Path.Combine(run.Work, Zip)));
        Assert.False(Directory.Exists(Path.Combine(run.Work, "out")));

        run = new ToolRun();

        output = run.Run("--include", "missing");

        // A nonexistent --include folder is likewise reported and the run falls back to defaults.
        Assert.Contains("Error: Please specify an existing directory to include! (missing)", output);
        Assert.Contains("Operating with default settings...", output);
        Assert.True(File.Exists(Path.Combine(run.Work, Zip)));
    }

    [Fact]
    public void CollectWritesMarkerAndOneDocumentPerModule()
    {
        var run = new ToolRun();
        var output = Path.Combine(run.Work, "out");

        run.Run("out");

        var entries = ToolRun.Entries(output);
        // Entry order is fixed: the marker first, then the eight module documents in exactly this
        // order.
        Assert.Equal(["_filetype", "os.json", "evnerix.json", "folioclient.json", "office.json", "applications.json", "browser.json", "user.json", "opinion.json"], entries.Select(e => e.Key));
        Assert.Equal("Client Information Tool Logfile Version 1.0[.0.0]", entries[0].Value);
        foreach (var entry in entries.Skip(1))
        {
            // Parsing is the whole check, since it throws if any document is not valid JSON.
            using var _ = JsonDocument.Parse(entry.Value);
        }

        // A second run into the same folder keeps the first archive and writes the new one with a
        // -0 suffix; Entries is not used afterwards because it requires a single ZIP.
        run.Run("out");

        Assert.True(File.Exists(Path.Combine(output, Zip)));
        Assert.True(File.Exists(Path.Combine(output, Zip.Replace(").zip", ")-0.zip"))));
    }

    [Fact]
    public void IncludedFoldersLandUnderIncluded()
    {
        var run = new ToolRun();
        var first = Path.Combine(run.Root, "first");
        var second = Path.Combine(run.Root, "second");
        ToolRun.Write(first, "a.txt", "alpha");
        ToolRun.Write(second, Path.Combine("sub", "b.txt"), "beta");

        var output = run.Run("--include", first, "--include", second, "out");

        // The counter ends at 10 here, the eight module documents plus the two included folders.
        Assert.Contains("(10/10)", output);
        var entries = ToolRun.Entries(Path.Combine(run.Work, "out"));
        // The absolute folder path follows included as is, leading slash and all, for example
        // included/tmp/cit-x/first/a.txt, and subfolders are kept below it.
        Assert.Contains(KeyValuePair.Create("included" + first + "/a.txt", "alpha"), entries);
        Assert.Contains(KeyValuePair.Create("included" + second + "/sub/b.txt", "beta"), entries);
    }

    [Fact]
    public void WindowsOnlySectionsStayEmpty()
    {
        var run = new ToolRun();

        run.Run();

        // No event log entries are written, and Office reports neither applications nor add-ins.
        Assert.DoesNotContain(ToolRun.Entries(run.Work), e => e.Key.StartsWith("eventlogs"));
        var office = ToolRun.Json(run.Work, "office.json");
        Assert.Empty(office.GetProperty("applications").EnumerateObject());
        Assert.Empty(office.GetProperty("addins").EnumerateObject());
        var applications = ToolRun.Json(run.Work, "applications.json");
        var filetypes = applications.GetProperty("filetypes").EnumerateObject().ToList();
        // All 24 file types, https among them, are still listed, each with an empty object, and
        // every application entry is empty too.
        Assert.Equal(24, filetypes.Count);
        Assert.Contains(filetypes, f => f.Name == "https");
        Assert.All(filetypes, f => Assert.Empty(f.Value.EnumerateObject()));
        Assert.All(applications.GetProperty("applications").EnumerateObject(), a => Assert.Empty(a.Value.EnumerateObject()));
    }
}
