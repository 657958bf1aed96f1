/*
 * Gives each tool run a fresh folder tree and starts the built tool in it through script. It
 * collects what the tool prints, answers its key prompt and requires exit code 0. Entries and Json
 * then read the ZIP the run left behind. Tests create a ToolRun, plant files in its folders and
 * set Variables, then call Run once or more.
 */
namespace ClientInformationTool.Tests;

using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

/// <summary>
/// Starts the built tool as a user does: in a terminal that script gives it, in its own working
/// directory, TMPDIR and HOME, and presses a key when it asks for one.
/// </summary>
internal sealed class ToolRun
{
    public ToolRun()
    {
        // A new cit- folder under the system temp folder for each instance, so runs never share
        // files; nothing here deletes it.
        this.Root = Directory.CreateTempSubdirectory("cit-").FullName;
        this.Work = Directory.CreateDirectory(Path.Combine(this.Root, "work")).FullName;
        this.Temp = Directory.CreateDirectory(Path.Combine(this.Root, "tmp")).FullName;
        this.Home = Directory.CreateDirectory(Path.Combine(this.Root, "home")).FullName;
        // These match .NET's local and roaming application data folders on Unix once XDG_DATA_HOME
        // and XDG_CONFIG_HOME are removed.
        this.LocalData = Directory.CreateDirectory(Path.Combine(this.Home, ".local", "share")).FullName;
        this.Config = Directory.CreateDirectory(Path.Combine(this.Home, ".config")).FullName;
    }

    public string Root { get; }

    public string Work { get; }

    public string Temp { get; }

    public string Home { get; }

    public string LocalData { get; }

    public string Config { get; }

    /// <summary>Variables for the tool; null removes one.</summary>
    public Dictionary<string, string?> Variables { get; } = new() { ["comspec"] = null, ["XDG_DATA_HOME"] = null, ["XDG_CONFIG_HOME"] = null };

    /// <summary>
    /// The tool's managed dll, found through the Arguments type; Run starts it with dotnet.
    /// </summary>
    public static string Tool => typeof(Arguments).Assembly.Location;

    /// <summary>Writes a file under the given folder, making its folders.</summary>
    public static string Write(string folder, string relativePath, string content = "content")
    {
        var path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public string Run(params string[] args)
    {
        // Each word is wrapped in single quotes for the shell that script starts, with a quote
        // written as '\'' so that it's becomes 'it'\''s'.
        var command = string.Join(' ', new[] { "dotnet", Tool }.Concat(args).Select(a => "'" + a.Replace("'", "'\\''") + "'"));
        // script -q -e -c runs the command in a pseudo-terminal, discards the transcript to
        // /dev/null and returns the command's exit status.
        var startInfo = new ProcessStartInfo("script", ["-qec", command, "/dev/null"])
        {
            WorkingDirectory = this.Work,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        startInfo.Environment["TMPDIR"] = this.Temp;
        startInfo.Environment["HOME"] = this.Home;
        foreach (var (name, value) in this.Variables)
        {
            startInfo.Environment[name] = value;
        }

        var output = new StringBuilder();
        var prompted = new TaskCompletionSource();
        using var process = Process.Start(startInfo)!;
        // Lines arrive on another thread, hence the lock; the final null at end of stream appends
        // an empty line.
        process.OutputDataReceived += (_, e) =>
        {
            lock (output)
            {
                output.AppendLine(e.Data);
            }
            if (e.Data?.Contains("Press any key") == true)
            {
                prompted.TrySetResult();
            }
        };
        process.BeginOutputReadLine();

        var exited = process.WaitForExitAsync();
        // Waits up to two minutes for whichever comes first, the key prompt or the end of the
        // process.
        Task.WhenAny(prompted.Task, exited).Wait(TimeSpan.FromMinutes(2));
        if (prompted.Task.IsCompleted)
        {
            process.StandardInput.Write('x');
            process.StandardInput.Flush();
        }
        Assert.True(exited.Wait(TimeSpan.FromMinutes(2)), "The tool did not end.");
        // The parameterless wait also waits until the redirected output has been fully read, so
        // the returned text is complete.
        process.WaitForExit();
        // Every scenario, bad arguments included, must end with exit code 0.
        Assert.Equal(0, process.ExitCode);

        lock (output)
        {
            return output.ToString();
        }
    }

    /// <summary>The only ZIP in the folder, as entry name and text, in the archive's order.</summary>
    public static List<KeyValuePair<string, string>> Entries(string folder)
    {
        // Fails the test unless exactly one archive matches, so a folder holding two runs' ZIPs
        // cannot be read here.
        var zip = Assert.Single(Directory.GetFiles(folder, "ClientInformation (*).zip"));
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.Select(e =>
        {
            using var reader = new StreamReader(e.Open());
            return KeyValuePair.Create(e.FullName, reader.ReadToEnd());
        }).ToList();
    }

    public static JsonElement Json(string folder, string entry)
    {
        // The entry name must occur exactly once, and the whole archive is read just to pick this
        // one entry.
        return JsonDocument.Parse(Entries(folder).Single(e => e.Key == entry).Value).RootElement;
    }
}
