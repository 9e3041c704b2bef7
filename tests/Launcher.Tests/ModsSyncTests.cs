/*
 * Checks the mods sync against the stub server and against fixed manifests. It covers repeat
 * syncs, server-side changes and deletions, resuming a partial download by byte range, and refusal
 * of manifests with a bad format, digest or path. Fetch and resume checks use a real stub host.
 * Manifest refusals go through an in-process handler, so no network is involved.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Launcher.Services.DraleDor;
using Microsoft.AspNetCore.Builder;

namespace Launcher.Tests;

/// <summary>The rules of DraleDorModsSync against the stub mods server.</summary>
public class ModsSyncTests
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Each call builds a new sync object over a new empty directory, so nothing carries over
    /// through that directory between calls. Progress reports are discarded.
    /// </summary>
    private static async Task<ModsSyncResult> SyncAsync(HttpClient http, string game, string source) =>
        await new DraleDorModsSync(http, TestHost.NewDir()).SyncAsync(game, "127.0.0.1:1", source, new Progress<string>());

    private static string NewGameWithMods()
    {
        var game = TestHost.NewGameDir();
        Directory.CreateDirectory(Path.Combine(game, "mods"));
        return game;
    }

    [Fact]
    public async Task SecondSyncIsUpToDate_ChangedFileIsFetchedAgain_DroppedFileIsRemoved()
    {
        await using var stub = await TestHost.StartAsync();
        File.WriteAllText(Path.Combine(stub.ModsDir, "keep.rpf"), "v1");
        File.WriteAllText(Path.Combine(stub.ModsDir, "drop.ytd"), "gone soon");
        var game = NewGameWithMods();
        var source = stub.Url + "/mods";

        // The first sync fetches both files. The second finds the game's mods folder already
        // matching and changes nothing.
        Assert.Equal(ModsSyncStatus.Updated, (await SyncAsync(Http, game, source)).Status);
        Assert.Equal(ModsSyncStatus.UpToDate, (await SyncAsync(Http, game, source)).Status);

        // Changing one file and deleting the other on the server makes the next sync fetch the
        // changed file again and remove the dropped one locally.
        File.WriteAllText(Path.Combine(stub.ModsDir, "keep.rpf"), "v2");
        File.Delete(Path.Combine(stub.ModsDir, "drop.ytd"));
        var result = await SyncAsync(Http, game, source);

        Assert.Equal(new ModsSyncResult(ModsSyncStatus.Updated, 1, 2), result);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(game, "mods", "keep.rpf")));
        Assert.False(File.Exists(Path.Combine(game, "mods", "drop.ytd")));
    }

    [Fact]
    public async Task BrokenDownloadResumesWithRange()
    {
        var statuses = new List<int>();
        // The middleware records each response's status after the rest of the pipeline has run, so
        // statuses are listed in request order.
        await using var stub = await TestHost.StartAsync(configure: app => app.Use(async (context, next) =>
        {
            await next();
            statuses.Add(context.Response.StatusCode);
        }));
        var content = Encoding.ASCII.GetBytes(new string('x', 3000) + new string('y', 3000));
        File.WriteAllBytes(Path.Combine(stub.ModsDir, "big.rpf"), content);
        var game = NewGameWithMods();
        // A leftover .part file holding the first 2000 of the 6000 bytes plays the interrupted
        // download.
        File.WriteAllBytes(Path.Combine(game, "mods", "big.rpf.part"), content[..2000]);

        await SyncAsync(Http, game, stub.Url + "/mods");

        Assert.Equal(content, File.ReadAllBytes(Path.Combine(game, "mods", "big.rpf")));
        // The manifest request gets 200 and the file request gets 206, so only the missing bytes
        // were asked for.
        Assert.Equal([200, 206], statuses);
    }

    private const string Sha = "0000000000000000000000000000000000000000000000000000000000000000";

    [Theory]
    [InlineData("\"1\"", "a.rpf", true, "неизвестном формате")]
    [InlineData("1", "a.rpf", false, "отпечаток не совпал")]
    [InlineData("1", "../x.rpf", true, "недопустимый файл")]
    [InlineData("1", "x.dll", true, "недопустимый файл")]
    public async Task BadManifestIsRefused(string format, string path, bool rightDigest, string reason)
    {
        // The right digest is the lowercase hex SHA-256 of one line per file: path, size and hash
        // joined by tabs, ending in a newline. With it, only the format or the path can cause the
        // refusal.
        var digest = rightDigest
            ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{path}\t1\t{Sha}\n")))
            : Sha;
        var manifest = $$"""{"format":{{format}},"digest":"{{digest}}","files":[{"path":"{{path}}","size":1,"sha256":"{{Sha}}"}]}""";
        var http = new HttpClient(new ManifestHandler(manifest));

        // A refused manifest raises an exception whose message contains the expected reason text.
        var error = await Assert.ThrowsAsync<DraleDorException>(() => SyncAsync(http, NewGameWithMods(), "http://mods.test"));
        Assert.Contains(reason, error.Message);
    }

    /// <summary>Answers every request with the given manifest.</summary>
    private sealed class ManifestHandler(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }
}
