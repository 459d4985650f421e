using System.IO;
using Newtonsoft.Json;

namespace ZenroBex;

/// <summary>
/// Stan launchera miedzy uruchomieniami (_launcher/launcher-state.json).
/// </summary>
public class LauncherState
{
    /// <summary>
    /// Startowy config.otml zostal juz wgrany. Wgrywamy go TYLKO RAZ - pozniej nie nadpisujemy
    /// config.otml, zeby nie kasowac zmian gracza w ustawieniach.
    /// </summary>
    [JsonProperty("configOtmlApplied")]
    public bool ConfigOtmlApplied { get; set; }

    [JsonProperty("configOtmlAppliedAt")]
    public string? ConfigOtmlAppliedAt { get; set; }

    [JsonProperty("lastManifestVersion")]
    public string? LastManifestVersion { get; set; }

    public static LauncherState Load()
    {
        try
        {
            // A missing file, unreadable JSON or a JSON null all give a fresh default state. That
            // clears ConfigOtmlApplied, so the first-run config is applied again.
            if (File.Exists(LauncherConfig.StatePath))
                return JsonConvert.DeserializeObject<LauncherState>(File.ReadAllText(LauncherConfig.StatePath)) ?? new LauncherState();
        }
        catch
        {
            // uszkodzony stan -> traktujemy jak swiezy start
        }
        return new LauncherState();
    }

    public void Save()
    {
        Directory.CreateDirectory(LauncherConfig.LauncherDataDir);
        // Written to a temp file and swapped in, so a crash mid-write cannot leave a truncated
        // state file.
        string tmp = LauncherConfig.StatePath + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
        if (File.Exists(LauncherConfig.StatePath))
            File.Replace(tmp, LauncherConfig.StatePath, null);
        else
            File.Move(tmp, LauncherConfig.StatePath);
    }

    public static string UtcNow() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
}
