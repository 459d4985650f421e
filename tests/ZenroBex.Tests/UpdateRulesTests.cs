/*
 * Checks how the updater picks a package and how each failure path behaves. For every failure the
 * test expects a specific `UpdateException` message and a client folder identical to before the
 * run. Each case publishes a manifest and packages that are valid apart from one planted fault.
 * `Snapshot` captures the client files with their contents for the before-and-after comparison.
 */
using Xunit;

namespace ZenroBex.Tests;

public class UpdateRulesTests(HostFixture host) : LauncherTest(host)
{
    private static readonly (string File, string Text)[] Files = { ("a.txt", "nowy a"), ("data/b.txt", "nowy b") };

    [Fact]
    public async Task ChangedFile_IsTakenFromSmallestPackageThatHoldsIt()
    {
        Write(Client, "a.txt", "nowy a");
        Write(Client, "data/b.txt", "stary b");
        var full = Package("full.zip", Files);
        full.Hash = Sha256(new byte[1]);                       // wybrana pelna paczka = blad SHA-256
        var other = Package("o.zip", ("a.txt", "nowy a"));     // mniejsza, ale bez data/b.txt
        var patch = Package("patch.zip", ("data/b.txt", "nowy b"));
        Publish(Files, full, other, patch);

        // Only `patch.zip` holds `data/b.txt` with a valid hash, so picking `full.zip` would fail
        // on SHA-256 (as the "zly SHA-256 paczki" case shows).
        await RunUpdate();

        Assert.Equal("nowy b", Read("data/b.txt"));
    }

    [Theory]
    [InlineData("brak manifestu", "Nie udalo sie pobrac manifestu z serwera.")]
    [InlineData("sciezka z ..", "Manifest z serwera zawiera niedozwolona sciezke.")]
    [InlineData("plik chroniony", "Manifest z serwera zawiera plik chroniony przez launcher.")]
    [InlineData("brak paczki", "Serwer nie udostepnia paczki z brakujacymi plikami.")]
    [InlineData("zly SHA-256 paczki", "Pobrana paczka jest uszkodzona (niezgodnosc SHA-256).")]
    [InlineData("zip slip", "Paczka zawiera niedozwolona sciezke.")]
    [InlineData("plik zablokowany", "Pliki klienta sa zablokowane przez inny program.")]
    [InlineData("blad podmiany", "Podmiana plikow klienta nie powiodla sie - zmiany zostaly wycofane.")]
    public async Task FailedUpdate_LeavesClientFilesUntouched(string failure, string message)
    {
        // A successful run would replace `a.txt` and remove `stray.txt`, so an unchanged snapshot
        // shows that nothing was applied.
        Write(Client, "a.txt", "stary a");
        Write(Client, "stray.txt", "obcy");
        switch (failure)
        {
            case "sciezka z ..":
                // The package itself is valid; only the manifest entry "../evil.txt" is at fault.
                Publish(Files.Append(("../evil.txt", "x")).ToArray(), Package("full.zip", Files));
                break;
            case "plik chroniony":
                // The test expects `otclient.log` to be rejected as a manifest entry.
                Publish(Files.Append(("otclient.log", "x")).ToArray(), Package("full.zip", Files));
                break;
            case "brak paczki":
                // `part.zip` lacks `a.txt`, which must be replaced, so no package covers every
                // changed file.
                Publish(Files, Package("part.zip", Files[1]));
                break;
            case "zly SHA-256 paczki":
                var package = Package("full.zip", Files);
                package.Hash = Sha256(new byte[1]);
                Publish(Files, package);
                break;
            case "zip slip":
                // Here the manifest is valid, and the path escaping the client folder is an entry
                // inside the zip.
                Publish(Files, Package("full.zip", Files.Append(("../evil.txt", "x")).ToArray()));
                break;
            case "blad podmiany":
                // a.txt juz podmieniony, data/b.txt nie moze zajac miejsca katalogu -> wycofanie a.txt
                Directory.CreateDirectory(Path.Combine(Client, "data", "b.txt"));
                Publish(Files, Package("full.zip", Files));
                break;
            case "plik zablokowany":
                Publish(Files, Package("full.zip", Files));
                break;
        }
        var before = Snapshot();

        // `using` on null disposes nothing, so the exclusive lock on `a.txt` exists only in the
        // "plik zablokowany" case.
        using (failure == "plik zablokowany" ? File.Open(Path.Combine(Client, "a.txt"), FileMode.Open, FileAccess.Read, FileShare.None) : null)
        {
            var ex = await Assert.ThrowsAsync<UpdateException>(RunUpdate);
            Assert.Equal(message, ex.Message);
        }

        Assert.Equal(before, Snapshot());
        // The "../evil.txt" cases would write beside the client folder, so that spot is checked
        // too.
        Assert.False(File.Exists(Path.Combine(Client, "..", "evil.txt")));
    }

    /// <summary>Pliki klienta (bez _launcher) z trescia.</summary>
    private string[] Snapshot() =>
        Directory.EnumerateFiles(Client, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(Client, f))
            .Where(rel => !rel.StartsWith("_launcher"))
            .Order()
            .Select(rel => rel + "=" + Read(rel))
            .ToArray();
}
