using System.IO;

namespace ZenroBex;

/// <summary>
/// Stala konfiguracja launchera Exilery.
/// Wszystkie adresy sa budowane na HostBaseUrl.
/// </summary>
public static class LauncherConfig
{
    // Jedyne zrodlo adresow - zmiana domeny/sciezki tylko w tej stalej.
    public const string HostBaseUrl = "https://launcher-host.example/SoldarioClient";

    public const string ManifestFileName = "manifest.json";
    public const string PackagesSubPath = "packages";
    public const string ClientExeName = "otclient.exe";
    public const string ConfigOtmlFileName = "config.otml";
    public const string SingleInstanceMutexName = @"Global\ZenroBex_SingleInstance";

    /// <summary>
    /// Sciezki wzgledne chronione przed nadpisaniem - klient je tworzy/zmienia w trakcie dzialania.
    /// </summary>
    public static readonly string[] ProtectedRelativePaths =
    {
        @"_launcher\",
        "ZenroBex.exe",
        "ZenroBex.dll",
        "ZenroBex.pdb",
        "ZenroBex.deps.json",
        "ZenroBex.runtimeconfig.json",
        "Newtonsoft.Json.dll",
        "otclient.log",
        "packet.log",
        @"screenshots\",
        @"records\",
        @"crash_reports\",
        "config.otml",
        "hotkeys.otml",
        "settings.otml",
        "minimap.otmm",
        @"characterlist\",
        @"logs\",
    };

    /// <summary>Absolutny, wymuszony HTTPS adres zasobu wzgledem HostBaseUrl.</summary>
    public static string Url(string relativePath)
    {
        // Null counts as empty. Backslashes become '/' and empty segments are dropped, so "a//b\c"
        // gives three segments. Each segment is escaped on its own, so "my file.zip" becomes
        // "my%20file.zip" while the separators stay.
        string[] segments = (relativePath ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < segments.Length; i++)
            segments[i] = Uri.EscapeDataString(segments[i]);

        // The trailing slash is trimmed so the join never doubles it. An empty path yields the
        // base followed by a single '/'.
        string url = HostBaseUrl.TrimEnd('/') + "/" + string.Join("/", segments);
        // Checked here, so every address built through Url must be absolute HTTPS or the call
        // throws.
        RequireHttps(url);
        return url;
    }

    public static string ManifestUrl => Url(ManifestFileName);
    public static string PackageUrl(string zipName) => Url($"{PackagesSubPath}/{zipName}");
    public static string ConfigOtmlUrl => Url(ConfigOtmlFileName);

    public static void RequireHttps(string url)
    {
        // Relative or unparsable strings fail TryCreate and are rejected the same way as http
        // addresses.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            !string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Launcher dopuszcza wylacznie polaczenia HTTPS. Zly adres: {url}");
    }

    /// <summary>Folder klienta = folder launchera (launcher zyje w tym samym miejscu co otclient.exe).</summary>
    public static string AppDirectory => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    /// <summary>
    /// The client folder is the launcher's own folder, which is why the launcher's binaries and
    /// _launcher appear among the protected paths.
    /// </summary>
    public static string ClientFolderPath => AppDirectory;
    public static string ClientExePath => Path.Combine(ClientFolderPath, ClientExeName);

    // Stan launchera trzymany w podkatalogu _launcher - zeby nie mieszac z plikami klienta.
    public static string LauncherDataDir => Path.Combine(ClientFolderPath, "_launcher");
    public static string LocalManifestPath => Path.Combine(LauncherDataDir, "local-manifest.json");
    public static string StatePath => Path.Combine(LauncherDataDir, "launcher-state.json");
    public static string TempDir => Path.Combine(LauncherDataDir, "tmp");
    public static string BackupDir => Path.Combine(LauncherDataDir, "backup");

    /// <summary>Startowy wzorzec config.otml w _launcher.</summary>
    public static string BundledConfigOtmlPath => Path.Combine(LauncherDataDir, ConfigOtmlFileName);

    /// <summary>
    /// Config gracza: AppData/Roaming/otcr/otclient/otclient/config.otml.
    /// </summary>
    public static string PlayerConfigOtmlPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "otcr", "otclient", "otclient", ConfigOtmlFileName);
}
