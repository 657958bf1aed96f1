/*
 * Runs the built tool once per test against files the test plants in its own working, temp and
 * home folders. It then reads each module's JSON document out of the resulting ZIP and checks it
 * against what .NET reports for this machine. ToolRun supplies the folders, the run and the ZIP
 * reading, while SHA512Of and AddFolioClient are helpers shared by several tests. Each read
 * expects exactly one ZIP in the folder, so a test that runs twice deletes the first archive
 * before the second run.
 */
namespace ClientInformationTool.Tests;

using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// What each module finds on this machine, through the built program.
/// </summary>
public class ModuleTests
{
    /// <summary>
    /// Lowercase hex of the file's SHA-512, the form the tool's sha512 fields are compared against.
    /// </summary>
    private static string SHA512Of(string path)
    {
        return Convert.ToHexStringLower(SHA512.HashData(File.ReadAllBytes(path)));
    }

    /// <summary>
    /// The tool's own managed dll, copied where the Folio client module looks for its executable.
    /// </summary>
    private static string AddFolioClient(ToolRun run)
    {
        // The copy keeps the dll's version resource, so FileVersionInfo on the returned path gives
        // the version string that keys the folioclient, nativemessaging and msoffice sections of
        // opinion.json.
        var cx = Path.Combine(run.Work, "Evnerix", "EvnerixFolioCX24.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(cx)!);
        File.Copy(ToolRun.Tool, cx);
        return cx;
    }

    [Fact]
    public void OSDescribesSystemNetworkAndEnvironment()
    {
        var run = new ToolRun();
        // Variables entries reach the tool's environment, so this pair must come back in the
        // environment array as a name and value object.
        run.Variables["CIT_TEST_VARIABLE"] = "value of the test";

        run.Run();

        var os = ToolRun.Json(run.Work, "os.json");
        var system = os.GetProperty("system");
        Assert.Equal(Environment.MachineName, system.GetProperty("hostname").GetString());
        // The platform is expected as the name of the Architecture enum value, for example X64 or
        // Arm64.
        Assert.Equal(RuntimeInformation.OSArchitecture.ToString(), system.GetProperty("operatingsystem").GetProperty("platform").GetString());
        var processor = system.GetProperty("processor");
        // Only x86 processors report a vendor and a feature list; elsewhere, such as on Arm, the
        // processor object must have no properties at all.
        if (X86Base.IsSupported)
        {
            Assert.False(string.IsNullOrWhiteSpace(processor.GetProperty("vendor").GetString()));
            Assert.Contains(processor.GetProperty("features").EnumerateArray(), f => f.GetString()!.StartsWith("1.EDX:"));
        }
        else
        {
            Assert.Empty(processor.EnumerateObject());
        }
        Assert.True(system.GetProperty("locale").TryGetProperty("name", out _));
        // The host must have at least one loopback interface, and none of those interface names
        // may appear as a key of the network object.
        var loopback = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Select(n => n.Name);
        Assert.NotEmpty(loopback);
        Assert.DoesNotContain(os.GetProperty("network").EnumerateObject(), n => loopback.Contains(n.Name));
        Assert.Contains(os.GetProperty("environment").EnumerateArray(), v => v.GetProperty("name").GetString() == "CIT_TEST_VARIABLE" && v.GetProperty("value").GetString() == "value of the test");
    }

    [Fact]
    public void EvnerixListsApplicationAndTemporaryFiles()
    {
        var run = new ToolRun();
        // TMPDIR is this run's Temp folder, and .NET's temp path follows TMPDIR on Unix, so these
        // files land in the tool's temporary folders.
        ToolRun.Write(run.Temp, Path.Combine("Evnerix", "a.txt"));
        ToolRun.Write(run.Temp, Path.Combine("Evnerix", "sub", "b.txt"));
        ToolRun.Write(run.Temp, Path.Combine("fsc.client", "c.txt"));
        ToolRun.Write(run.Work, Path.Combine("Evnerix", "d.txt"));

        run.Run();

        var files = ToolRun.Json(run.Work, "evnerix.json").GetProperty("files");
        var temporary = files.GetProperty("temporary");
        // Folders are keyed by full path and files are listed relative to them with '/'
        // separators; the test sorts so it does not depend on listing order.
        Assert.Equal(["a.txt", "sub/b.txt"], temporary.GetProperty(Path.Combine(run.Temp, "Evnerix")).EnumerateArray().Select(f => f.GetString()).Order());
        Assert.Equal(["c.txt"], temporary.GetProperty(Path.Combine(run.Temp, "fsc.client")).EnumerateArray().Select(f => f.GetString()));
        // Applications are looked for under the working directory the tool runs in, which is Work.
        Assert.Equal(["d.txt"], files.GetProperty("applications").GetProperty(Path.Combine(run.Work, "Evnerix")).EnumerateArray().Select(f => f.GetString()));
    }

    [Fact]
    public void FolioClientDescribesBinariesAndCopiesLogs()
    {
        var run = new ToolRun();
        var cx = AddFolioClient(run);
        var text = ToolRun.Write(run.Work, Path.Combine("Evnerix", "sub", "e.txt"), "folio");
        // On Linux a backslash is an ordinary file name character, so these create single folders
        // literally named Evnerix\Logs and fsc.client\log under Temp.
        ToolRun.Write(run.Temp, Path.Combine(@"Evnerix\Logs", "client.log"), "first log");
        ToolRun.Write(run.Temp, Path.Combine(@"fsc.client\log", "old.log"), "second log");

        run.Run();

        // Binaries are keyed by folder, then nested by subfolder and file name, each file carrying
        // version, size and sha512.
        var binaries = ToolRun.Json(run.Work, "folioclient.json").GetProperty("binaries").GetProperty(Path.Combine(run.Work, "Evnerix"));
        var executable = binaries.GetProperty("EvnerixFolioCX24.exe");
        Assert.Equal(FileVersionInfo.GetVersionInfo(cx).FileVersion, executable.GetProperty("version").GetString());
        Assert.Equal(new FileInfo(cx).Length, executable.GetProperty("size").GetInt64());
        Assert.Equal(SHA512Of(cx), executable.GetProperty("sha512").GetString());
        Assert.Equal(SHA512Of(text), binaries.GetProperty("sub").GetProperty("e.txt").GetProperty("sha512").GetString());
        // While the Evnerix\Logs folder exists only its logs are copied under clientlogs, and
        // old.log from the other folder is left out.
        var entries = ToolRun.Entries(run.Work);
        Assert.Contains(KeyValuePair.Create("clientlogs/client.log", "first log"), entries);
        Assert.DoesNotContain(entries, e => e.Key == "clientlogs/old.log");

        // Removing that folder makes the tool take logs from fsc.client\log instead; the first ZIP
        // is deleted because Entries expects exactly one archive.
        Directory.Delete(Path.Combine(run.Temp, @"Evnerix\Logs"), true);
        File.Delete(Directory.GetFiles(run.Work, "*.zip").Single());

        run.Run();

        Assert.Contains(KeyValuePair.Create("clientlogs/old.log", "second log"), ToolRun.Entries(run.Work));
    }

    [Fact]
    public void BrowserDescribesExtensionsAndBinaries()
    {
        var run = new ToolRun();
        // LocalData and Config are where .NET places local and roaming application data once
        // ToolRun clears the XDG variables, so Chrome and Edge go under the first and Firefox
        // under the second.
        var chrome = ToolRun.Write(run.LocalData, Path.Combine(@"Google\Chrome\User Data\Default\Extensions", "chromeid", "1.0", "manifest.json"), "{}");
        var edge = ToolRun.Write(run.LocalData, Path.Combine(@"Microsoft\Edge\User Data\Default\Extensions", "edgeid", "2.0", "manifest.json"), "[]");
        var firefox = ToolRun.Write(run.Config, Path.Combine(@"Mozilla\Firefox\Profiles", "profile", "extensions", "addon.xpi"), "xpi");
        var binary = ToolRun.Write(run.LocalData, @"Google\Chrome\Application\chrome.exe", "exe");

        run.Run();

        var browser = ToolRun.Json(run.Work, "browser.json");
        // Chrome and Edge extensions are keyed by id, then version, then file name, while Firefox
        // ones are keyed by profile name, then file name.
        Assert.Equal(SHA512Of(chrome), browser.GetProperty("chrome").GetProperty("extensions").GetProperty("chromeid").GetProperty("1.0").GetProperty("manifest.json").GetProperty("sha512").GetString());
        Assert.Equal(SHA512Of(edge), browser.GetProperty("edge").GetProperty("extensions").GetProperty("edgeid").GetProperty("2.0").GetProperty("manifest.json").GetProperty("sha512").GetString());
        Assert.Equal(SHA512Of(firefox), browser.GetProperty("firefox").GetProperty("extensions").GetProperty("profile").GetProperty("addon.xpi").GetProperty("sha512").GetString());
        // The browser binary is keyed by its full path, and the size 3 is the byte length of the
        // text exe.
        Assert.Equal(3, browser.GetProperty("chrome").GetProperty("binaries").GetProperty(binary).GetProperty("size").GetInt64());
    }

    [Fact]
    public void UserHoldsTheUserName()
    {
        var run = new ToolRun();

        run.Run();

        // The tool runs as the same user as the test process, so both see the same user name.
        Assert.Equal(Environment.UserName, ToolRun.Json(run.Work, "user.json").GetProperty("name").GetString());
    }

    [Fact]
    public void OpinionJudgesTheFolioClient()
    {
        var run = new ToolRun();
        var cx = AddFolioClient(run);
        // Version keys in opinion.json use this FileVersion string of the copied executable.
        var version = FileVersionInfo.GetVersionInfo(cx);

        run.Run();

        var opinion = ToolRun.Json(run.Work, "opinion.json");
        var folioClient = opinion.GetProperty("folioclient");
        Assert.False(folioClient.GetProperty("installer").GetProperty("installed").GetBoolean());
        var cxVersion = folioClient.GetProperty("versions").GetProperty(version.FileVersion!);
        Assert.Equal(cx, cxVersion.GetProperty("cx").GetString());
        Assert.Equal("Never started!", cxVersion.GetProperty("ui").GetProperty("status").GetString());
        var nativeMessaging = opinion.GetProperty("nativemessaging");
        // ToolRun clears comspec by default, which is why the environment status reports it as
        // undefined.
        Assert.Equal("Environment 'comspec' is not defined, native messaging hosts can't run!", nativeMessaging.GetProperty("environment").GetProperty("status").GetString());
        var host = nativeMessaging.GetProperty("versions").GetProperty(version.FileVersion!);
        // The host name ends with the file's major version, so a major version of 1 gives
        // com.evnerix.nmhostpm1.
        Assert.Equal($"com.evnerix.nmhostpm{version.FileMajorPart}", host.GetProperty("name").GetString());
        foreach (var browser in new[] { "chrome", "edge", "firefox" })
        {
            // No browser registration is created in this run's home folder, so all three browsers
            // report the host as not registered.
            Assert.Equal("Not registered!", host.GetProperty(browser).GetProperty("status").GetString());
        }
        // The certificate error is keyed by version and its message begins with the full path of
        // the copied executable.
        Assert.StartsWith($"Could not load certificate from '{cx}': ", opinion.GetProperty("msoffice").GetProperty(version.FileVersion!).GetProperty("error").GetString());
    }

    [Fact]
    public void NativeMessagingRunsTheShellStandIn()
    {
        var run = new ToolRun();
        // Five levels up from the test output folder, a stubs/cmd file is expected; comspec is
        // given its full path.
        var stub = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "cmd");
        run.Variables["comspec"] = Path.GetFullPath(stub);

        run.Run();

        // The status text names CMD.exe whatever file comspec points to.
        Assert.Equal("Successfully executed 'CMD.exe'!", NativeMessagingEnvironment(run).GetProperty("status").GetString());
    }

    [Fact]
    public void NativeMessagingReportsAShellThatFails()
    {
        var run = new ToolRun();
        // /bin/false starts and exits with status 1, which the tool reports in errocode.
        run.Variables["comspec"] = "/bin/false";

        run.Run();

        var environment = NativeMessagingEnvironment(run);
        Assert.Equal("Could not execute 'CMD.exe'!", environment.GetProperty("status").GetString());
        Assert.Equal(1, environment.GetProperty("errocode").GetInt32());

        // A fresh run gets its own folder tree, so the first run's ZIP is not in the folder read
        // next.
        run = new ToolRun();
        // A path that does not exist makes starting the process throw, so errocode is -1 and the
        // exception text lands in stderr.
        run.Variables["comspec"] = Path.Combine(run.Root, "missing");

        run.Run();

        environment = NativeMessagingEnvironment(run);
        Assert.Equal(-1, environment.GetProperty("errocode").GetInt32());
        Assert.Contains($"Exception: An error occurred trying to start process '{run.Variables["comspec"]}'", environment.GetProperty("stderr").GetString());
    }

    private static JsonElement NativeMessagingEnvironment(ToolRun run)
    {
        return ToolRun.Json(run.Work, "opinion.json").GetProperty("nativemessaging").GetProperty("environment");
    }
}
