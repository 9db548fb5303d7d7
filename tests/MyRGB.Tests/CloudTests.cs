using CloudStub;
using MyRGB.Cloud;
using MyRGB.Core.Presets;

namespace MyRGB.Tests;

/// <summary>
/// xUnit runs tests of one collection one after another, never in parallel with each other.
/// </summary>
[Collection("Cloud")]
public class CloudTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder, which Dispose
    /// removes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("myrgb-cloud-").FullName;

    /// <summary>Puts the browser stand-in (stubs/xdg-open) first on PATH, as the README tells a user to.</summary>
    static CloudTests()
    {
        // Walks up from the build output until a folder holding stubs/xdg-open is found; if none
        // is, dir is null and the type initializer throws, failing every test in the class.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "stubs", "xdg-open"))) dir = dir.Parent;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir!.FullName, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    internal static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// The folder name keeps each client's stored state apart; the key matches the one the server
    /// is started with, and an optional handler lets a test intercept HTTP requests.
    /// </summary>
    SupabaseCloud Cloud(CloudBackendServer server, string name, HttpMessageHandler? handler = null) =>
        new(new CloudConfig(server.Url, "test-key"), Directory.CreateDirectory(Path.Combine(_dir, name)).FullName, handler);

    internal static Preset Mine(string name) => new() { Id = PresetLibrary.NewId(name), Name = name, EffectId = "static", Settings = new() { ["color"] = "#123456" } };

    [Fact]
    public async Task Sign_in_sync_share_browse_install_report_delete_and_sign_out_against_the_stand_in()
    {
        using var server = new CloudBackendServer(FreePort(), "test-key");
        using var supabaseA = Cloud(server, "a");
        using var supabaseB = Cloud(server, "b");
        // The clients are kept as concrete objects for disposal and used through ICloud for every
        // call.
        ICloud cloudA = supabaseA, cloudB = supabaseB;
        var changes = 0;
        // Counts UserChanged events on A; the count of 2 checked after sign-out comes from A's
        // sign-in and A's sign-out.
        cloudA.UserChanged += (_, _) => changes++;
        await cloudA.SignInAsync("google", CancellationToken.None);
        await cloudB.SignInAsync("google", CancellationToken.None);
        Assert.Equal(("google", "Local google user"), (cloudA.User!.Provider, cloudA.User.DisplayName));
        Assert.Equal(cloudA.User.Id, cloudB.User!.Id);

        // Sync: A's new preset reaches B; B's reaches A; a deletion on A removes it on B.
        var libraryA = new PresetLibrary([Mine("Desk Glow")]);
        var libraryB = new PresetLibrary();
        var syncA = new PresetSync(cloudA, libraryA, Path.Combine(_dir, "a"));
        var syncB = new PresetSync(cloudB, libraryB, Path.Combine(_dir, "b"));
        // SyncAsync returns null on success and an error message on failure.
        Assert.Null(await syncA.SyncAsync());
        Assert.Null(await syncB.SyncAsync());
        Assert.Equal(["Desk Glow"], libraryB.UserPresets.Select(p => p.Name));
        libraryB.Save(Mine("Night"));
        Assert.Null(await syncB.SyncAsync());
        Assert.Null(await syncA.SyncAsync());
        Assert.Equal(2, libraryA.UserPresets.Count);
        libraryA.Delete(libraryA.UserPresets.Single(p => p.Name == "Desk Glow").Id);
        Assert.Null(await syncA.SyncAsync());
        Assert.Null(await syncB.SyncAsync());
        Assert.Equal(["Night"], libraryB.UserPresets.Select(p => p.Name));
        // A state folder that can't be written fails the sync with a reason, raised as Synced too.
        File.WriteAllText(Path.Combine(_dir, "not-a-folder"), "");
        var blocked = new PresetSync(cloudA, libraryA, Path.Combine(_dir, "not-a-folder"));
        string? reported = null;
        blocked.Synced += (_, error) => reported = error;
        var failure = await blocked.SyncAsync();
        Assert.StartsWith("Couldn't read or save your presets", failure);
        Assert.Equal(failure, reported);

        // Community: share, find by search, count an install, report; only the author deletes.
        await cloudA.ShareAsync(Mine("Neon Glow") with { Id = "x" }, ["#FF00A0"], "  pink  ");
        await cloudA.ShareAsync(Mine("Ocean Calm"), ["#0040FF"], "blue");
        var found = Assert.Single(await cloudA.BrowseAsync("neon!!", CommunitySort.Popular));
        Assert.Equal(("pink", "static", cloudA.User.Id), (found.Description, found.EffectId, found.AuthorId));
        Assert.False(found.AuthorSupporter);
        // B's install raises Downloads to 1, which also ranks Neon Glow first under the Popular
        // sort.
        await cloudB.CountInstallAsync(found.Id);
        Assert.Equal("Neon Glow", (await cloudA.BrowseAsync(null, CommunitySort.Popular))[0].Name);
        Assert.Equal(1, (await cloudA.BrowseAsync("Neon", CommunitySort.Newest))[0].Downloads);
        using var supabaseC = Cloud(server, "c");
        ICloud other = supabaseC;
        await other.SignInAsync("github", CancellationToken.None);
        // A GitHub sign-in on a third client gets a different user, so C is not the author of A's
        // share.
        Assert.NotEqual(cloudA.User.Id, other.User!.Id);
        await other.ReportAsync(found.Id, " spam ");
        Assert.Equal("spam", server.Reports.Single()["reason"]!.GetValue<string>());
        // A delete by someone other than the author raises nothing here and leaves the share
        // listed.
        await other.DeleteSharedAsync(found.Id);
        Assert.Single(await other.BrowseAsync("Neon", CommunitySort.Popular));
        await cloudA.DeleteSharedAsync(found.Id);
        Assert.Empty(await other.BrowseAsync("Neon", CommunitySort.Popular));

        var support = await cloudA.GetSupportAsync();
        // A fresh account is not an active supporter but shows its badge by default.
        Assert.Equal((false, true), (support!.Active, support.ShowBadge));
        await cloudA.SetBadgeVisibleAsync(false);
        Assert.False((await cloudA.GetSupportAsync())!.ShowBadge);

        await cloudA.SignOutAsync();
        Assert.Null(cloudA.User);
        Assert.Equal(2, changes);
        // A logout request that times out still signs the user out here.
        using var stalledCloud = Cloud(server, "d",
            new HeldHandler(r => r.RequestUri!.AbsolutePath.EndsWith("/logout") ? Task.FromException(new TaskCanceledException()) : null));
        ICloud stalled = stalledCloud;
        await stalled.SignInAsync("github", CancellationToken.None);
        await stalled.SignOutAsync();
        Assert.Null(stalled.User);
        // After sign-out, A has no user, so sharing throws CloudException.
        await Assert.ThrowsAsync<CloudException>(() => cloudA.ShareAsync(Mine("Late"), [], ""));
    }

    [Fact]
    public async Task Offline_cloud_says_accounts_are_not_available()
    {
        ICloud cloud = new OfflineCloud();
        Assert.False(cloud.IsConfigured);
        // Every account operation on OfflineCloud must throw CloudException whose message says
        // accounts aren't available.
        foreach (var call in new Func<Task>[]
                 {
                     () => cloud.SignInAsync("google", CancellationToken.None), () => cloud.DeleteAccountAsync(),
                     () => cloud.GetSyncedPresetsAsync(CancellationToken.None), () => cloud.BrowseAsync(null, CommunitySort.Newest),
                     () => cloud.ShareAsync(Mine("x"), [], ""), () => cloud.DeleteSharedAsync(Guid.Empty),
                     () => cloud.CountInstallAsync(Guid.Empty), () => cloud.ReportAsync(Guid.Empty, "r"),
                 })
            Assert.Contains("aren't available", (await Assert.ThrowsAsync<CloudException>(call)).Message);
        Assert.Null(await cloud.GetSupportAsync());
        // Syncing against an offline cloud is not an error: it returns null without throwing.
        Assert.Null(await new PresetSync(cloud, new PresetLibrary(), _dir).SyncAsync());
    }
}
