/*
 * Tests the connector against a fake home directory. The constructor points HOME, XDG_DATA_HOME
 * and APPIMAGE into a fresh temp folder and seeds one game region file under the default Steam
 * path. Each test then drives Connector or Program.Main and checks the region file's names and
 * current index, the saved state and the desktop entry. Dispose deletes the whole folder.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace RalviDex.Tests;

/// <summary>
/// Parallel runs are disabled because every test rewrites process-wide environment variables that
/// the others read.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;

[Collection("Environment")]
public sealed class ConnectorTests : IDisposable
{
    static readonly string[] UserRegions = ["North America", "Europe", "Asia", "Other community"];
    /// <summary>
    /// Each test gets its own instance, so each gets a fresh temp home, which Dispose removes.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("ralvidex-home-").FullName;
    readonly string file;
    /// <summary>
    /// Install is expected to create this desktop entry and Uninstall to delete it.
    /// </summary>
    string DesktopEntry => Path.Combine(home, ".local", "share", "applications", "cl.j8.ralvidex.desktop");

    public ConnectorTests()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("APPIMAGE", Path.Combine(home, "RalviDex.AppImage"));
        File.WriteAllText(Path.Combine(home, "RalviDex.AppImage"), "#!/bin/sh\n");
        // The region file under the default Steam folder is the one most tests install into.
        file = Game(Path.Combine(home, ".local", "share", "Steam"));
    }

    public void Dispose() => Directory.Delete(home, true);

    /// <summary>
    /// Creates the game's compatdata prefix under the given Steam root and writes a region file to
    /// it. Only the published regions that RegionPatch does not claim are kept, plus one extra
    /// community region.
    /// </summary>
    static string Game(string steam)
    {
        var folder = Path.Combine(steam, "steamapps", "compatdata", "945360", "pfx", "drive_c", "users", "steamuser", "AppData", "LocalLow", "Innersloth", "Among Us");
        Directory.CreateDirectory(folder);
        var regions = new JsonArray([.. RegionPatch.Published["Regions"]!.AsArray().Where(region => !RegionPatch.IsOurs(region!)).Select(region => region!.DeepClone()),
            JsonNode.Parse("""{"Name":"Other community","TranslateName":1003,"Servers":[{"Ip":"https://other.example","Port":443}]}""")]);
        var path = Path.Combine(folder, "regionInfo.json");
        // Index 3 selects "Other community", the fourth entry in UserRegions.
        File.WriteAllText(path, new JsonObject { ["CurrentRegionIdx"] = 3, ["Regions"] = regions }.ToJsonString());
        return path;
    }

    static JsonObject Read(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsObject();
    static string[] Names(JsonObject data) => [.. data["Regions"]!.AsArray().Select(region => region!["Name"]!.GetValue<string>())];
    /// <summary>
    /// Resolves CurrentRegionIdx to a region name, so index 3 returns "Other community".
    /// </summary>
    static string Current(JsonObject data) => Names(data)[data["CurrentRegionIdx"]!.GetValue<int>()];

    [Fact]
    public void FindFilesListsProtonPrefixesOfEveryLibrary()
    {
        var library = Path.Combine(home, "games", "SteamLibrary");
        var second = Game(library);
        // Writes a libraryfolders.vdf that lists the second library, so FindFiles should return
        // the default Steam copy first and then this one.
        File.WriteAllText(Path.Combine(home, ".local", "share", "Steam", "steamapps", "libraryfolders.vdf"), $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n");
        Assert.Equal([file, second], Connector.FindFiles());
    }

    [Fact]
    public void InstallWritesChosenRegionsAndRepairRemovesUnchecked()
    {
        var before = File.ReadAllText(file);
        // The returned backup must hold the file's exact text from before the install. Choosing
        // "us" and "vrg" appends two regions after the user's own.
        var backup = Connector.Install(file, ["us", "vrg"], "vrg");
        Assert.Equal(before, File.ReadAllText(backup));
        Assert.Equal([.. UserRegions, "RalviDex", "RalviDex-ALT"], Names(Read(file)));
        Assert.Equal("RalviDex-ALT", Current(Read(file)));
        Assert.Equal((file, "vrg"), (Connector.SavedFile(), Connector.SavedRegion()));
        Assert.Equal(["us", "vrg"], Connector.SavedRegions());
        Assert.True(File.Exists(DesktopEntry));
        // A second install with only "mx" must drop the earlier RalviDex entries and keep the user
        // regions.
        Connector.Install(file, ["mx"], "mx");
        Assert.Equal([.. UserRegions, "HispanoMX"], Names(Read(file)));
    }

    [Fact]
    public void UninstallRemovesOnlyOurRegionsAndTheLink()
    {
        Connector.Install(file, ["us", "mx"], "mx");
        Connector.Uninstall(file);
        Assert.Equal(UserRegions, Names(Read(file)));
        Assert.False(File.Exists(DesktopEntry));
        Assert.False(File.Exists(Connector.StatePath));
    }

    [Fact]
    public void InstallDetectedNeedsExactlyOneInstallation()
    {
        // With exactly one detected file, the flag returns 0 and the first chosen region,
        // "RalviDex", becomes current. Once that file is deleted, it returns 1.
        Assert.Equal(0, Program.Main(["--install-detected"]));
        Assert.Equal("RalviDex", Current(Read(file)));
        File.Delete(file);
        Assert.Equal(1, Program.Main(["--install-detected"]));
    }

    [Fact]
    public void InstallRefusesWhileTheGameRuns()
    {
        var game = Path.Combine(home, "Among Us");
        // A copy of /bin/sleep named "Among Us" runs for 30 seconds, so Install sees the game as
        // running.
        File.Copy("/bin/sleep", game);
        using var process = Process.Start(game, "30");
        try
        {
            var before = File.ReadAllText(file);
            Assert.Throws<InvalidOperationException>(() => Connector.Install(file, ["us"], "us"));
            Assert.Equal(before, File.ReadAllText(file));
        }
        finally { process.Kill(); process.WaitForExit(); }
    }

    [Fact]
    public void ConnectLinkMakesItsRegionCurrentAndOpensTheGame()
    {
        var log = Path.Combine(home, "steam.log");
        Environment.SetEnvironmentVariable("STEAM_STANDIN_LOG", log);
        // BROWSER points at the repository's stubs/steam script, which writes the URL it receives
        // to the log file.
        Environment.SetEnvironmentVariable("BROWSER", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "steam")));
        Connector.Install(file, ["us"], "us");
        Assert.True(Connector.TryConnectRegion("ralvidex://connect?region=vrg", out var region));
        // "vrg" joins the saved list after "us" and becomes current.
        Connector.Connect(region);
        Assert.Equal([.. UserRegions, "RalviDex", "RalviDex-ALT"], Names(Read(file)));
        Assert.Equal("RalviDex-ALT", Current(Read(file)));
        Assert.Equal("vrg", Connector.SavedRegion());
        Assert.Equal(["us", "vrg"], Connector.SavedRegions());
        // The script runs on its own, so the test polls every 100 ms, up to about 10 seconds,
        // until a full line has been written.
        for (var wait = 0; wait < 100 && !(File.Exists(log) && File.ReadAllText(log).EndsWith('\n')); wait++) Thread.Sleep(100);
        Assert.Equal("steam://rungameid/945360\n", File.ReadAllText(log));
    }

    [Fact]
    public void ConnectBeforeInstallWritesNothing()
    {
        var before = File.ReadAllText(file);
        // The exception must carry this exact message. Neither the region file nor the state file
        // may change.
        Assert.Equal("Instala la conexión a RalviDex primero.", Assert.Throws<IOException>(() => Connector.Connect("mx")).Message);
        Assert.Equal(before, File.ReadAllText(file));
        Assert.False(File.Exists(Connector.StatePath));
    }
}
