/*
 * Calls the tool's classes directly in the test process. It checks GUID and installer-code
 * conversion in both directions, and how Arguments reads a command line.
 */
namespace ClientInformationTool.Tests;

using ClientInformationTool.Modules;

/// <summary>
/// Rules that the jobs rest on, in process.
/// </summary>
public class RuleTests
{
    private const string UpgradeCode = "{54F7F2A8-6350-46E6-A7DE-5DE1B465C9BC}";

    /// <summary>
    /// Exposes BaseModule's conversion helpers to the test; Build writes nothing because no module
    /// output is needed.
    /// </summary>
    private sealed class Codes : BaseModule
    {
        public override string Name => nameof(Codes);

        public override void Build(IDestination destination)
        {
        }

        public bool ToInstallerCode(string guid, out string installerCode) => this.TryConvertGUIDToInstallerCode(guid, out installerCode);

        public bool ToGUID(string installerCode, out string guid) => this.TryConvertInstallerCodeToGUID(installerCode, out guid);
    }

    [Fact]
    public void GUIDAndInstallerCodeConvertBothWays()
    {
        var codes = new Codes();

        Assert.True(codes.ToInstallerCode(UpgradeCode, out var installerCode));
        // The expected code reverses the first three groups character by character and swaps the
        // two characters of each byte in the rest, so 54F7F2A8 becomes 8A2F7F45 and A7DE becomes
        // 7AED.
        Assert.Equal("8A2F7F4505366E647AEDD51E4B569CCB", installerCode);
        Assert.True(codes.ToGUID(installerCode, out var guid));
        Assert.Equal(UpgradeCode, guid);

        // A GUID without braces, or a braced GUID given as an installer code, is rejected, and the
        // out value is null.
        Assert.False(codes.ToInstallerCode(UpgradeCode.Trim('{', '}'), out installerCode));
        Assert.Null(installerCode);
        Assert.False(codes.ToGUID(UpgradeCode, out guid));
        Assert.Null(guid);
    }

    [Fact]
    public void LastBareArgumentWinsAndTrailingIncludeAddsNothing()
    {
        var root = Directory.CreateTempSubdirectory("cit-").FullName;
        var first = Path.Combine(root, "first");
        var second = Path.Combine(root, "second");

        // Each bare argument replaces the destination, and an --include with no folder after it
        // adds nothing and does not abort.
        var arguments = new Arguments([first, second, "--include"]);

        Assert.Equal(second, arguments.Destination.FullName);
        // The destination is expected to exist although only root was created beforehand.
        Assert.True(arguments.Destination.Exists);
        Assert.Empty(arguments.Include);
        Assert.False(arguments.Abort);
    }
}
