/*
 * Each test drives a full `UpdateService` run or first-run config step against the in-process host
 * fixture and checks the resulting client folder. The checks cover the client folder, the
 * launcher's state files under `_launcher` and the player config. Setup goes through
 * `LauncherTest` helpers: `Write` seeds files, `Package` builds a zip on the host and returns its
 * manifest entry, and `Publish` writes the host manifest that the updater then reads.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZenroBex.Tests;

public class LauncherJobsTests(HostFixture host) : LauncherTest(host)
{
    [Fact]
    public async Task Update_InstallsManifestFiles_RemovesOthers_ThenFindsAllCurrent()
    {
        // These five files cover each expected outcome: removed because not in the manifest, kept
        // although unlisted (`config.otml`, `screenshots`), and replaced because the content
        // differs.
        Write(Client, "stray.txt", "obcy");
        Write(Client, "old/orphan.dat", "stary");
        Write(Client, "config.otml", "ustawienia gracza");
        Write(Client, "screenshots/shot.png", "zrzut");
        Write(Client, "data/things.dat", "stare");
        var files = new[] { ("otclient.exe", "exe"), ("data/things.dat", "nowe"), ("modules/game/init.lua", "lua") };
        Publish(files, Package("full.zip", files));
        var updater = new UpdateService();
        Progress? last = null;
        updater.OnProgress += p => last = p;

        await updater.RunAsync(CancellationToken.None);

        foreach (var (file, text) in files)
            Assert.Equal(text, Read(file));
        Assert.False(File.Exists(Path.Combine(Client, "stray.txt")));
        Assert.False(Directory.Exists(Path.Combine(Client, "old")));
        Assert.Equal("ustawienia gracza", Read("config.otml"));
        Assert.Equal("zrzut", Read("screenshots/shot.png"));
        // The local manifest lists only the three published files, not the unlisted files that
        // were kept.
        Assert.Equal(3, JObject.Parse(Read("_launcher/local-manifest.json"))["files"]!.Count());
        Assert.Equal("7", (string?)JObject.Parse(Read("_launcher/launcher-state.json"))["lastManifestVersion"]);
        Assert.Equal(100, last!.Percent);

        // Drugi przebieg: wszystko aktualne, zadna paczka nie jest pobierana.
        Directory.Delete(Path.Combine(Host, "packages"), true);
        // The host answers 404 for any file under the deleted packages folder, so this run can
        // pass only if no file is judged changed.
        await RunUpdate();
        Assert.Equal("nowe", Read("data/things.dat"));
    }

    [Fact]
    public async Task Update_IsRefused_WhileClientRuns()
    {
        Write(Client, "otclient.exe", "exe");
        // The test expects an exclusively opened `otclient.exe`, which no other process can share,
        // to be treated as a running client.
        using var running = new FileStream(Path.Combine(Client, "otclient.exe"), FileMode.Open, FileAccess.Read, FileShare.None);

        var ex = await Assert.ThrowsAsync<UpdateException>(RunUpdate);
        Assert.Equal("Klient Exilery jest juz uruchomiony.", ex.Message);
    }

    [Fact]
    public async Task FirstRunConfig_FromLauncherFolder_IsInstalledOnce()
    {
        Write(Client, "_launcher/config.otml", "startowy");
        Write(ConfigHome, "otcr/otclient/otclient/config.otml", "stary gracza");
        var updater = new UpdateService();

        Assert.True(await updater.EnsureFirstRunConfigAsync(CancellationToken.None));
        Assert.Equal("startowy", File.ReadAllText(PlayerConfig));
        // Exactly one backup of the old player config must exist next to it, named after the
        // pattern `config.otml.pre-soldario-*.bak`.
        string backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(PlayerConfig)!, "config.otml.pre-soldario-*.bak"));
        Assert.Equal("stary gracza", File.ReadAllText(backup));
        Assert.True((bool)JObject.Parse(Read("_launcher/launcher-state.json"))["configOtmlApplied"]!);

        File.WriteAllText(PlayerConfig, "zmieniony przez gracza");
        // Once `configOtmlApplied` is set, a later call returns false and leaves the player's own
        // edits in place.
        Assert.False(await updater.EnsureFirstRunConfigAsync(CancellationToken.None));
        Assert.Equal("zmieniony przez gracza", File.ReadAllText(PlayerConfig));
    }

    [Fact]
    public async Task FirstRunConfig_WithoutLocalTemplate_IsTakenFromHost_OnceAvailable()
    {
        var updater = new UpdateService();
        // The local `_launcher` template is missing and the host folder is emptied for each test,
        // so there is nothing to install yet.
        Assert.False(await updater.EnsureFirstRunConfigAsync(CancellationToken.None));
        Assert.False(File.Exists(PlayerConfig));

        Write(Host, "config.otml", "z hosta");
        Assert.True(await updater.EnsureFirstRunConfigAsync(CancellationToken.None));
        Assert.Equal("z hosta", File.ReadAllText(PlayerConfig));
    }
}
