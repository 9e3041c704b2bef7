/*
 * Runs the whole play flow through the launcher service built from settings, the server process
 * service, a nickname supplier and a data directory. It installs the client files, writes the
 * command line, syncs mods and starts the game with connect arguments. It also checks that each
 * installation check reports its own missing piece. The collection attribute keeps these tests
 * from running alongside others that write the same settings file.
 */
using Launcher.Models;
using Launcher.Services;
using Launcher.Services.DraleDor;

namespace Launcher.Tests;

/// <summary>Play on the selected server, through DraleDorGameLauncherService as App builds it.</summary>
[Collection("settings.json")]
public class PlayTests
{
    /// <summary>
    /// The nickname comes from a callback, so a test can hand in a blank one.
    /// </summary>
    private static DraleDorGameLauncherService NewLauncher(string dataDir, string? name = "Tester") =>
        new(new SettingsService(), new ServerProcessService(), () => name, dataDir);

    [Fact]
    public async Task Play_InstallsClientSyncsModsAndStartsGameOnServer()
    {
        var modsPort = TestHost.FreePort();
        await using var stub = await TestHost.StartAsync(modsPort);
        File.WriteAllText(Path.Combine(stub.ModsDir, "a.rpf"), "first mod");
        Directory.CreateDirectory(Path.Combine(stub.ModsDir, "sub"));
        File.WriteAllText(Path.Combine(stub.ModsDir, "sub", "b.meta"), "second mod");
        var game = TestHost.NewGameDir();
        var dataDir = TestHost.NewDir();
        // The stub listens 20 ports above the server's game port, which is where this launch finds
        // the mods it syncs.
        var server = new ServerInfo { ID = "test-server", IP = "127.0.0.1", Port = modsPort - 20 };

        var result = await NewLauncher(dataDir).LaunchAsync(server, Path.Combine(game, "GTA5.exe"));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(File.Exists(Path.Combine(game, "DraleDor.asi")));
        Assert.True(File.Exists(Path.Combine(game, "dinput8.dll")));
        Assert.True(DraleDorInstallState.Load(dataDir)!.InstalledScriptHook);
        Assert.Equal(["-nobattleye", "-straighttogame"], File.ReadAllLines(Path.Combine(game, "commandline.txt")));
        Assert.Equal("first mod", File.ReadAllText(Path.Combine(game, "mods", "a.rpf")));
        Assert.Equal("second mod", File.ReadAllText(Path.Combine(game, "mods", "sub", "b.meta")));
        // The started process writes args.txt only after it runs, so the file is awaited rather
        // than read at once.
        Assert.Equal($"-connect 127.0.0.1:{modsPort - 20} -nickname Tester",
            (await TestHost.WaitForFileAsync(Path.Combine(game, "args.txt"))).Trim());
        var saved = new SettingsService();
        saved.Load();
        // A fresh settings service reads back the chosen server's ID, so launching saved it to
        // disk.
        Assert.Equal("test-server", saved.Current.LastServerId);
    }

    [Fact]
    public async Task CheckInstallation_ReportsEachMissingPiece_AndBlankNameStopsLaunch()
    {
        var dataDir = TestHost.NewDir();
        var launcher = NewLauncher(dataDir);
        var game = TestHost.NewDir();
        // A whitespace path counts as empty, and an existing folder without the executable counts
        // as not found.
        Assert.Equal(LaunchCheckResult.GtaPathEmpty, launcher.CheckInstallation(" "));
        Assert.Equal(LaunchCheckResult.GtaPathNotFound, launcher.CheckInstallation(game));

        // Any other assembly copied in as the executable fails the version check, and launching
        // then names the supported version.
        File.Copy(typeof(ServerInfo).Assembly.Location, Path.Combine(game, "GTA5.exe"));
        Assert.Equal(LaunchCheckResult.GtaWrongVersion, launcher.CheckInstallation(game));
        var wrong = await NewLauncher(TestHost.NewDir()).LaunchAsync(new ServerInfo(), game);
        Assert.Contains(GtaInstall.SupportedVersion, wrong.ErrorMessage);

        game = TestHost.NewGameDir();
        // A blank nickname stops the launch before any client file is written.
        var blank = await NewLauncher(TestHost.NewDir(), name: "").LaunchAsync(new ServerInfo(), game);
        Assert.False(blank.Success);
        Assert.False(File.Exists(Path.Combine(game, "DraleDor.asi")));

        Assert.Equal(LaunchCheckResult.DraleDorClientMissing, launcher.CheckInstallation(game));
        // The elevated entry installs when given the install switch, game folder and data folder,
        // and returns exit code 0. Other arguments, such as a sign-in link, are not handled and
        // give false.
        Assert.True(DraleDorElevatedEntry.TryRun(["--draledor-install", game, dataDir], out var code));
        Assert.Equal(0, code);
        Assert.Equal(LaunchCheckResult.Ok, launcher.CheckInstallation(game));
        Assert.False(DraleDorElevatedEntry.TryRun(["gta4one://auth?code=x"], out _));
    }
}
