/*
 * Checks that settings round-trip through settings.json in the app folder and fall back to
 * defaults when the file cannot be parsed. It also checks how update calls behave when the app is
 * not installed through Velopack: the check throws NotInstalledException, and download-and-apply
 * completes without error.
 */
using Launcher.Services;
using Velopack;
using Velopack.Exceptions;

namespace Launcher.Tests;

[Collection("settings.json")]
public class SettingsAndUpdateTests
{
    [Fact]
    public void Settings_SavedValuesLoadAgain_DamagedFileGivesDefaults()
    {
        var settings = new SettingsService();
        settings.Current.IsDarkTheme = true;
        settings.Current.AutoCheckUpdates = false;
        settings.Save();

        var loaded = new SettingsService();
        loaded.Load();
        Assert.True(loaded.Current.IsDarkTheme);
        Assert.False(loaded.Current.AutoCheckUpdates);

        // Unparseable JSON makes Load reset every value, so both flags return to dark theme off
        // and auto-check on.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"), "{ damaged");
        loaded.Load();
        Assert.False(loaded.Current.IsDarkTheme);
        Assert.True(loaded.Current.AutoCheckUpdates);
    }

    [Fact]
    public async Task Update_CheckInADevRunThrows_WhichAppTakesAsNoUpdate()
    {
        // Velopack's startup hook runs first, as the app does before update services are used.
        VelopackApp.Build().Run();
        var updates = new UpdateService();

        await Assert.ThrowsAsync<NotInstalledException>(updates.CheckForUpdatesAsync);
        await updates.DownloadAndApplyUpdateAsync();
    }
}
