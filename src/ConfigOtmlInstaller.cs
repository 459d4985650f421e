using System.IO;
using System.Net.Http;

namespace ZenroBex;

/// <summary>
/// Podmiana startowego config.otml dokladnie raz - przy pierwszym uruchomieniu.
/// Po first-run podmiana juz nie nastepuje - ustawienia gracza sa chronione.
/// </summary>
public static class ConfigOtmlInstaller
{
    /// <summary>
    /// Zwraca true gdy tej sesji zostala wykonana podmiana (first-run), false gdy pominieto
    /// (juz wykonana wczesniej albo brak startowego pliku).
    /// </summary>
    public static async Task<bool> EnsureFirstRunConfigAsync(HttpClient http, Action<string>? log, CancellationToken ct)
    {
        var state = LauncherState.Load();
        // The flag is set only after a successful write, so a missing template or a failed or
        // cancelled attempt is retried on the next start.
        if (state.ConfigOtmlApplied)
            return false;

        byte[]? source = await LoadTemplateAsync(http, log, ct);
        if (source == null)
        {
            log?.Invoke("Startowy config.otml niedostepny - pomijam podmiane.");
            return false;
        }

        string target = LauncherConfig.PlayerConfigOtmlPath;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        if (File.Exists(target))
        {
            // The timestamp keeps earlier backups. With overwrite off, a same-second name clash
            // throws, is only logged, and the replacement still goes ahead.
            string backup = target + ".pre-soldario-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
            try
            {
                File.Copy(target, backup, false);
                log?.Invoke("Kopia poprzedniego config.otml: " + Path.GetFileName(backup));
            }
            catch (Exception ex)
            {
                log?.Invoke("Nie udalo sie zrobic kopii config.otml: " + ex.Message);
            }
        }

        // Writing to a temp file first means a failed or cancelled write never leaves the player's
        // config half-written.
        string tmp = target + ".tmp";
        await File.WriteAllBytesAsync(tmp, source, ct);
        if (File.Exists(target))
            File.Replace(tmp, target, null, ignoreMetadataErrors: true);
        else
            File.Move(tmp, target);

        // Set and saved only after the file is in place. If Save throws, the flag is not persisted
        // and the template is applied again next run.
        state.ConfigOtmlApplied = true;
        state.ConfigOtmlAppliedAt = LauncherState.UtcNow();
        state.Save();

        log?.Invoke("Wgrano startowy config.otml (pierwsze uruchomienie).");
        return true;
    }

    /// <summary>
    /// Zrodlo startowego config.otml: lokalny plik w _launcher preferowany; gdy go brak
    /// albo nie da sie go odczytac - pobieramy z hosta. Zwraca null gdy zadne zrodlo niedostepne.
    /// </summary>
    private static async Task<byte[]?> LoadTemplateAsync(HttpClient http, Action<string>? log, CancellationToken ct)
    {
        string bundled = LauncherConfig.BundledConfigOtmlPath;
        if (File.Exists(bundled))
        {
            try
            {
                return await File.ReadAllBytesAsync(bundled, ct);
            }
            catch (Exception ex)
            {
                log?.Invoke($"Nie udalo sie odczytac {bundled}: {ex.Message}");
            }
        }

        try
        {
            string url = LauncherConfig.ConfigOtmlUrl;
            LauncherConfig.RequireHttps(url);
            using var resp = await http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode)
            {
                log?.Invoke($"config.otml na hoscie: HTTP {(int)resp.StatusCode}.");
                return null;
            }
            return await resp.Content.ReadAsByteArrayAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller stops. Any other failure becomes a logged
            // null.
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke($"Nie udalo sie pobrac config.otml z hosta: {ex.Message}");
            return null;
        }
    }
}
