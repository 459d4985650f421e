using Newtonsoft.Json;

namespace ZenroBex;

/// <summary>
/// Model manifestu zrodlowego hosta (manifest.json).
/// </summary>
public class Manifest
{
    [JsonProperty("generated")]
    public string? Generated { get; set; }

    [JsonProperty("version")]
    public string? Version { get; set; }

    [JsonProperty("count")]
    public int Count { get; set; }

    /// <summary>
    /// Both lists start empty, so a manifest without files or packages gives empty lists. An
    /// explicit JSON null still sets the property to null.
    /// </summary>
    [JsonProperty("files")]
    public List<ManifestEntry> Files { get; set; } = new();

    [JsonProperty("packages")]
    public List<ManifestPackage> Packages { get; set; } = new();
}

/// <summary>
/// Wpis manifestu: sciezka wzgledna pliku, hash pliku, size w bajtach.
/// </summary>
public class ManifestEntry
{
    [JsonProperty("file")]
    public string? File { get; set; }

    [JsonProperty("hash")]
    public string? Hash { get; set; }

    /// <summary>
    /// Size is in bytes. It is 0 when the field is absent.
    /// </summary>
    [JsonProperty("size")]
    public long Size { get; set; }
}

/// <summary>
/// Opcjonalna paczka ZIP, files[] to lista plikow zawartych w paczce.
/// </summary>
public class ManifestPackage
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("kind")]
    public string? Kind { get; set; }

    [JsonProperty("hash")]
    public string? Hash { get; set; }

    [JsonProperty("size")]
    public long Size { get; set; }

    [JsonProperty("from")]
    public string? From { get; set; }

    [JsonProperty("files")]
    public List<string> Files { get; set; } = new();
}
