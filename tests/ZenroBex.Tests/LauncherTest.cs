/*
 * Shared test plumbing in two parts. `HostFixture` starts one `UpdateHost` for the whole "host"
 * collection, points `HTTPS_PROXY` at it and trusts its certificate in the user's root store until
 * disposal. `LauncherTest` gives each test its own temporary client and config folders and
 * redirects `AppContext.BaseDirectory` and `XDG_CONFIG_HOME` to them. It also empties the shared
 * host folder, then offers helpers that build zip packages and a `manifest.json` with SHA-256
 * hashes in that folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Xunit;
using ZenroBex.Stubs;

namespace ZenroBex.Tests;

/// <summary>Zastepstwo hosta w tym procesie, osiagane przez HTTPS_PROXY, z certyfikatem zaufanym na czas testow.</summary>
public sealed class HostFixture : IDisposable
{
    public string HostDir { get; } = Directory.CreateTempSubdirectory("zenrobex-host-").FullName;
    private readonly UpdateHost _host;
    private readonly X509Certificate2 _trusted;
    private readonly X509Store _root = new(StoreName.Root, StoreLocation.CurrentUser);

    public HostFixture()
    {
        // With no port given the host listens on a free loopback port, which is read back through
        // `Port`.
        _host = new UpdateHost(HostDir);
        // Domyslne proxy HttpClient jest czytane raz - przed pierwszym zapytaniem.
        Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{_host.Port}");
        // Loading from `RawData` yields a copy without the private key, so only the public
        // certificate goes into the root store.
        _trusted = X509CertificateLoader.LoadCertificate(_host.Certificate.RawData);
        _root.Open(OpenFlags.ReadWrite);
        _root.Add(_trusted);
    }

    public void Dispose()
    {
        // Trust is removed before the host and its folder go away.
        _root.Remove(_trusted);
        _root.Dispose();
        _host.Dispose();
        Directory.Delete(HostDir, true);
    }
}

/// <summary>
/// xUnit creates one `HostFixture` for all test classes in this collection and disposes it after
/// the last one.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

/// <summary>
/// Kazdy test ma wlasny folder klienta (AppContext.BaseDirectory), wlasny ApplicationData
/// (XDG_CONFIG_HOME) i pusty folder hosta. Testy ida po kolei - stan launchera jest globalny.
/// </summary>
[Collection("host")]
public abstract class LauncherTest : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zenrobex-").FullName;
    protected readonly string Client;
    protected readonly string ConfigHome;
    protected readonly string Host;

    protected LauncherTest(HostFixture host)
    {
        Client = Directory.CreateDirectory(Path.Combine(_root, "client")).FullName;
        ConfigHome = Directory.CreateDirectory(Path.Combine(_root, "config")).FullName;
        // The trailing separator matches the usual form of `BaseDirectory`.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Client + Path.DirectorySeparatorChar);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Host = host.HostDir;
        // The host folder outlives single tests, so each test deletes and recreates it to start
        // empty.
        Directory.Delete(Host, true);
        Directory.CreateDirectory(Host);
    }

    /// <summary>
    /// Only the per-test root is deleted here; the host folder belongs to the fixture.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// This is where the first-run config tests expect the player config under the redirected
    /// config home.
    /// </summary>
    protected string PlayerConfig => Path.Combine(ConfigHome, "otcr", "otclient", "otclient", "config.otml");

    protected static void Write(string dir, string rel, string text)
    {
        string path = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    protected string Read(string rel) => File.ReadAllText(Path.Combine(Client, rel));

    /// <summary>
    /// `Convert.ToHexString` gives uppercase hex; package and manifest hashes use this same form.
    /// </summary>
    protected static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>Paczka zip na hoscie z podanymi plikami (sciezka w zipie, tresc) i jej wpis manifestu.</summary>
    protected ManifestPackage Package(string name, params (string File, string Text)[] files)
    {
        string path = Path.Combine(Host, "packages", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The archive must be closed before hashing, because `ZipArchive` writes the zip's end
        // records only on dispose. Entry names are used as given, so "../evil.txt" lands in the
        // zip unchanged.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (file, text) in files)
                using (var writer = new StreamWriter(zip.CreateEntry(file).Open()))
                    writer.Write(text);

        // Every package is marked "full", whatever it holds. `Hash` and `Size` describe the zip
        // file, while `Files` lists its entry paths.
        return new ManifestPackage
        {
            Name = name, Kind = "full", Hash = Sha256(File.ReadAllBytes(path)),
            Size = new FileInfo(path).Length, Files = files.Select(f => f.File).ToList(),
        };
    }

    /// <summary>manifest.json hosta: pliki (sciezka, tresc) z SHA-256 i podane paczki.</summary>
    protected void Publish((string File, string Text)[] files, params ManifestPackage[] packages)
    {
        // `Size` counts characters, which equals the UTF-8 byte count only for ASCII text; all
        // texts these tests publish are ASCII.
        var manifest = new Manifest
        {
            Version = "7",
            Files = files.Select(f => new ManifestEntry
            {
                File = f.File, Hash = Sha256(Encoding.UTF8.GetBytes(f.Text)), Size = f.Text.Length,
            }).ToList(),
            Packages = packages.ToList(),
        };
        // The manifest sits at the host root, beside the packages folder.
        File.WriteAllText(Path.Combine(Host, "manifest.json"), JsonConvert.SerializeObject(manifest));
    }

    /// <summary>
    /// A new `UpdateService` each call keeps runs from sharing updater instance state.
    /// </summary>
    protected static Task RunUpdate() => new UpdateService().RunAsync(CancellationToken.None);
}
