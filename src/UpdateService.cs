/*
 * Downloads and installs client updates by checking local files against a remote JSON manifest.
 * RunAsync drives the steps in a fixed order: fetch and validate the manifest, hash local files,
 * pick one zip package that covers every stale file, then download, extract, verify and swap files
 * in. After that it deletes files the manifest does not list and stores the manifest locally. All
 * writes go through TempDir and BackupDir, which are wiped before and after each run. Progress and
 * log text are raised through two events and can arrive from worker threads during the scan.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace ZenroBex;

public class UpdateService
{
    /// <summary>
    /// One client is shared by the manifest fetch and the package download, so the 30-minute
    /// timeout and user agent apply to both.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Both events are raised synchronously on whichever thread reports, including the thread-pool
    /// workers inside Scan, so subscribers that touch UI must marshal themselves.
    /// </summary>
    public event Action<Progress>? OnProgress;
    public event Action<string>? OnLog;

    public UpdateService()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenroBex/1.0");
    }

    /// <summary>
    /// With no subscribers the null-conditional invoke makes logging and reporting no-ops.
    /// </summary>
    private void Log(string message) => OnLog?.Invoke(message);
    private void Report(Progress p) => OnProgress?.Invoke(p);

    public static bool ClientInstalled() => File.Exists(LauncherConfig.ClientExePath);

    // ---------------- First-run config.otml bootstrap ----------------

    public Task<bool> EnsureFirstRunConfigAsync(CancellationToken ct) =>
        ConfigOtmlInstaller.EnsureFirstRunConfigAsync(_http, Log, ct);

    // ---------------- Main update flow ----------------

    public async Task RunAsync(CancellationToken ct)
    {
        // The launcher data folder must exist before the local manifest is saved at the end of the
        // run.
        Directory.CreateDirectory(LauncherConfig.LauncherDataDir);

        // The update refuses to start while the client is running, because its files could not be
        // swapped.
        if (ClientLock.IsClientRunning(out var details))
            throw new UpdateException(
                "Klient Exilery jest juz uruchomiony.",
                $"Zamknij go i uruchom launcher ponownie ({details}).");

        Report(new Progress { Phase = "Sprawdzanie aktualizacji...", Percent = 0 });
        Log("Pobieram manifest z hosta...");
        // Network, parse and validation failures surface here as UpdateException; cancellation
        // propagates unchanged.
        var manifest = await FetchManifestAsync(ct);
        Log($"Manifest {manifest.Version}: {manifest.Files.Count} plikow, {manifest.Packages.Count} paczek.");

        Report(new Progress { Phase = "Weryfikacja plikow klienta...", Percent = 0 });
        // Hashing runs on the thread pool so the caller's thread stays free while thousands of
        // files are read.
        var needed = await Task.Run(() => Scan(manifest, ct), ct);

        // Even when nothing needs replacing, stray files are still removed and the local manifest
        // is refreshed.
        if (needed.Count == 0)
        {
            Log("Wszystkie pliki sa aktualne.");
            CleanupExtraFiles(manifest, ct);
            SaveLocalManifest(manifest);
            Report(new Progress { Phase = "Klient aktualny", Percent = 100 });
            return;
        }

        Log($"Do aktualizacji: {needed.Count} plikow.");

        // Blokady plikow: jesli ktorys z plikow do podmiany jest zajety, NIE stosujemy
        // paczki (Copy/Replace wywalilyby sie w polowie i klient zostalby uszkodzony). Zostawiamy
        // obecna, dzialajaca instalacje i prosimy o zamkniecie blokujacych programow.
        var locked = ClientLock.FindLocked(needed.Select(e => e.File));
        if (locked.Length > 0)
            throw new UpdateException(
                "Pliki klienta sa zablokowane przez inny program.",
                "Zamknij klienta Exilery i wszystkie okna z tego folderu, potem sprobuj ponownie. " +
                $"Np.: {string.Join(", ", locked)}");

        // Throws when no single package covers all needed files, before anything is downloaded or
        // touched.
        var package = SelectPackage(manifest, needed);
        Log($"Paczka: {package.Name} ({package.Kind}, {Mb(package.Size)} MB).");

        // Leftovers from an earlier, interrupted run are cleared so old extracted files or backups
        // cannot mix into this one.
        ResetWorkDirs();
        var zipPath = Path.Combine(LauncherConfig.TempDir, "update.zip");
        var extractDir = Path.Combine(LauncherConfig.TempDir, "extract");

        try
        {
            await DownloadPackageAsync(package, zipPath, ct);

            Report(new Progress { Phase = "Rozpakowywanie paczki...", Percent = 0 });
            Log("Rozpakowuje paczke...");
            ExtractSafely(zipPath, extractDir, ct);

            // Every file is checked before the first client file is overwritten, so a bad package
            // leaves the installation untouched.
            VerifyExtracted(extractDir, needed);

            Report(new Progress { Phase = "Podmiana plikow klienta...", Percent = 0 });
            ApplyFiles(extractDir, needed, ct);

            // Cleanup only runs after a successful swap; if ApplyFiles throws, the rollback has
            // already restored the old files.
            var removed = CleanupExtraFiles(manifest, ct);
            if (removed > 0)
                Log($"Usunieto {removed} plikow spoza manifestu.");

            SaveLocalManifest(manifest);
            Report(new Progress { Phase = "Aktualizacja zakonczona", Percent = 100 });
            Log("Aktualizacja zakonczona pomyslnie.");
        }
        finally
        {
            // Runs on success and failure alike; by this point Rollback has already moved any
            // backups back, so BackupDir can be discarded.
            SafeDeleteDir(LauncherConfig.TempDir);
            SafeDeleteDir(LauncherConfig.BackupDir);
        }
    }

    // ---------------- Steps ----------------

    private async Task<Manifest> FetchManifestAsync(CancellationToken ct)
    {
        string json;
        try
        {
            // Dodatkowy query param omija ewentualne cache posrednie.
            var url = LauncherConfig.ManifestUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The cache-busting timestamp is appended before the HTTPS check, so the check sees
            // the final URL.
            LauncherConfig.RequireHttps(url);
            json = await _http.GetStringAsync(url, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            throw new UpdateException(
                "Nie udalo sie pobrac manifestu z serwera.",
                "Sprawdz polaczenie z internetem. Szczegoly: " + ex.Message, ex);
        }

        Manifest? manifest;
        // A JSON literal of null deserializes to a null manifest without throwing; the next check
        // handles that case.
        try { manifest = JsonConvert.DeserializeObject<Manifest>(json); }
        catch (Exception ex)
        {
            throw new UpdateException("Manifest z serwera jest uszkodzony.", ex.Message, ex);
        }

        // An empty file list is rejected because Scan divides by the file count and an empty
        // manifest would make cleanup delete every unprotected file.
        if (manifest?.Files == null || manifest.Files.Count == 0)
            throw new UpdateException("Manifest z serwera jest pusty.",
                "Skontaktuj sie z administracja Exilery.");

        // Each entry is rejected if it has no path or hash, escapes the client folder, or names a
        // path the launcher protects from being overwritten.
        foreach (var e in manifest.Files)
        {
            if (string.IsNullOrWhiteSpace(e.File) || string.IsNullOrWhiteSpace(e.Hash))
                throw new UpdateException("Manifest z serwera ma niekompletny wpis.", e.File);
            if (!IsSafeRelativePath(e.File))
                throw new UpdateException("Manifest z serwera zawiera niedozwolona sciezke.", e.File);
            if (IsProtected(NormaliseRel(e.File)))
                throw new UpdateException(
                    "Manifest z serwera zawiera plik chroniony przez launcher.",
                    e.File + " - usun go z katalogu dystrybucyjnego i przebuduj paczke.");
        }

        // Packages may be omitted from the JSON; an empty list makes SelectPackage fail with its
        // own message instead of a null reference.
        manifest.Packages ??= new List<ManifestPackage>();
        return manifest;
    }

    /// <summary>Porownuje pliki klienta z manifestem. Zwraca liste do pobrania/podmiany.</summary>
    private List<ManifestEntry> Scan(Manifest manifest, CancellationToken ct)
    {
        var clientFolder = LauncherConfig.ClientFolderPath;
        var result = new List<ManifestEntry>();
        var done = 0;
        var total = manifest.Files.Count;
        var missing = 0;
        var changed = 0;
        // Each worker writes only its own slot, so no lock is needed, and the final list keeps
        // manifest order.
        var results = new ManifestEntry?[total];

        // Hashowanie wielowatkowe - klient ma tysiace plikow (SPR/OTB/OBD/data), sekwencyjny
        // odczyt wszystkich trwalby minuty za kazdym uruchomieniem launchera.
        Parallel.For(0, total, new ParallelOptions { CancellationToken = ct,
                                                     MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
        {
            var entry = manifest.Files[i];
            var localPath = Path.Combine(clientFolder,
                entry.File.Replace('/', Path.DirectorySeparatorChar));

            bool needs;
            // Missing and changed counts are tracked separately only for the summary log line.
            if (!File.Exists(localPath))
            {
                needs = true;
                Interlocked.Increment(ref missing);
            }
            else
            {
                string? local = null;
                // Any read failure leaves local null, which never equals a non-empty hash, so the
                // file is queued for replacement.
                try { local = ComputeHash(localPath); }
                catch { /* plik w trakcie uzywania - potraktuj jako niepoprawny */ }
                needs = !string.Equals(local, entry.Hash, StringComparison.OrdinalIgnoreCase);
                if (needs) Interlocked.Increment(ref changed);
            }
            if (needs)
                results[i] = entry;

            // Progress is reported every 200 files and at the end; with 1000 files the 600th
            // completed file reports 600 * 100 / 1000 = 60 percent. Total is never zero because
            // the manifest was checked for entries.
            var d = Interlocked.Increment(ref done);
            if (d % 200 == 0 || d == total)
                Report(new Progress
                {
                    Phase = "Weryfikacja plikow klienta...",
                    Percent = d * 100 / total,
                    FilesDone = d,
                    FilesTotal = total
                });
        });

        // Null slots are files that were already current.
        result.AddRange(results.Where(r => r != null).Select(r => r!));

        if (result.Count > 0)
            Log($"Brakuje {missing}, zmodyfikowanych/nieaktualnych {changed}.");
        return result;
    }

    private ManifestPackage SelectPackage(Manifest manifest, List<ManifestEntry> needed)
    {
        // Paths are normalised to backslashes and compared case-insensitively, so "data/a.spr" and
        // "DATA\a.spr" count as the same file.
        var neededSet = new HashSet<string>(needed.Select(e => NormaliseRel(e.File)),
                                            StringComparer.OrdinalIgnoreCase);

        ManifestPackage? best = null;
        foreach (var p in manifest.Packages)
        {
            // Packages without a name or hash are skipped because the name builds the URL and the
            // hash is required for verification.
            if (string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.Hash))
                continue;
            // Tylko bezpieczna nazwa kontenera - nigdy sciezka.
            if (p.Name.Contains('/') || p.Name.Contains('\\') || p.Name.Contains(".."))
                continue;
            if (p.Files == null || p.Files.Count == 0)
                continue;

            // A package qualifies only if it contains every needed file; among qualifying ones the
            // smallest Size wins, and on equal sizes the earlier package in the manifest is kept.
            // For example, with needs {a, b}, a 5 MB package holding {a} is skipped and a 40 MB
            // package holding {a, b, c} beats a 300 MB full package.
            var content = new HashSet<string>(p.Files.Select(NormaliseRel), StringComparer.OrdinalIgnoreCase);
            if (!neededSet.IsSubsetOf(content))
                continue;                      // paczka nie pokrywa wszystkich potrzebnych plikow

            // Najlepsza = najmniejsza pokrywajaca.
            if (best == null || p.Size < best.Size)
                best = p;
        }

        if (best == null)
        {
            Log($"Zadna z {manifest.Packages.Count} paczek nie pokrywa {neededSet.Count} potrzebnych plikow.");
            throw new UpdateException(
                "Serwer nie udostepnia paczki z brakujacymi plikami.",
                "Manifest nie zawiera paczki pokrywajacej wszystkie potrzebne pliki. Skontaktuj sie z administracja Exilery.");
        }

        return best;
    }

    /// <summary>
    /// Streams the package to zipPath and then checks its SHA-256 against the manifest; a mismatch
    /// throws and leaves the client untouched.
    /// </summary>
    private async Task DownloadPackageAsync(ManifestPackage package, string zipPath, CancellationToken ct)
    {
        var url = LauncherConfig.PackageUrl(package.Name);
        LauncherConfig.RequireHttps(url);
        Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);

        try
        {
            // ResponseHeadersRead lets the body be streamed to disk in 80 KB chunks instead of
            // being buffered in memory.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // When the server sends no Content-Length, the manifest's declared size is used for
            // percentages.
            var total = resp.Content.Headers.ContentLength ?? package.Size;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(zipPath);

            var buffer    = new byte[81920];
            long readTotal = 0;

            int read;
            while ((read = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await dst.WriteAsync(buffer, 0, read, ct);
                readTotal += read;

                // The percentage is clamped so a body larger than expected stays at 100; for
                // example, 50 MB read of 200 MB gives 25. With no known total, only the megabytes
                // read are shown.
                Report(new Progress
                {
                    Phase      = "Pobieranie aktualizacji...",
                    Percent    = total > 0 ? (int)Math.Clamp(readTotal * 100.0 / total, 0, 100) : 0,
                    CurrentFile = total > 0
                        ? $"{Mb(readTotal)} / {Mb(total)} MB"
                        : $"{Mb(readTotal)} MB"
                });
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            throw new UpdateException(
                "Pobieranie paczki aktualizacyjnej nie powiodlo sie.",
                "Sprawdz polaczenie z internetem i sprobuj ponownie. Szczegoly: " + ex.Message, ex);
        }

        Report(new Progress { Phase = "Weryfikacja paczki...", Percent = 100 });
        // The download streams are scoped to the try block, so the file is closed before it is
        // hashed here.
        if (!string.Equals(ComputeHash(zipPath), package.Hash, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException(
                "Pobrana paczka jest uszkodzona (niezgodnosc SHA-256).",
                "Pobieranie zostalo przerwane albo plik na serwerze sie zmienil. Uruchom launcher ponownie.");
        Log("SHA-256 paczki zgodne.");
    }

    private void ExtractSafely(string zipPath, string destDir, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        // The trailing separator makes the prefix check exact: a target in a sibling such as
        // "extract2" does not start with "extract\".
        var destFull = Path.GetFullPath(destDir) + Path.DirectorySeparatorChar;

        using var zip = ZipFile.OpenRead(zipPath);
        var total = zip.Entries.Count;
        var done = 0;

        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Directory entries have an empty Name; their folders are created as files are
            // extracted.
            if (string.IsNullOrEmpty(entry.Name)) continue; // folder entry

            var rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar)
                                    .Replace('\\', Path.DirectorySeparatorChar);

            // The same path rules used for manifest entries apply to archive entries.
            if (!IsSafeRelativePath(entry.FullName))
                throw new UpdateException("Paczka zawiera niedozwolona sciezke.", entry.FullName);

            var target = Path.GetFullPath(Path.Combine(destDir, rel));
            // As a second guard, the fully resolved path must still lie inside the extraction
            // folder.
            if (!target.StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(
                    "Paczka probuje zapisac plik poza folderem klienta (Zip Slip).", entry.FullName);

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);

            done++;
            // Progress is sent every 50 entries and at the last one; Math.Max avoids division by
            // zero for an empty archive.
            if (done % 50 == 0 || done == total)
                Report(new Progress
                {
                    Phase = "Rozpakowywanie paczki...",
                    Percent = (int)(done * 100.0 / Math.Max(total, 1)),
                    FilesDone = done,
                    FilesTotal = total,
                    CurrentFile = entry.FullName
                });
        }
    }

    /// <summary>Sprawdza SHA-256 kazdego rozpakowanego pliku przed ruszeniem klienta.</summary>
    private void VerifyExtracted(string extractDir, List<ManifestEntry> needed)
    {
        foreach (var e in needed)
        {
            var p = Path.Combine(extractDir, e.File.Replace('/', Path.DirectorySeparatorChar));
            // Only needed files are verified; other files in the package are extracted but never
            // copied into the client.
            if (!File.Exists(p))
                throw new UpdateException("Paczka nie zawiera pliku wymaganego przez manifest.", e.File);
            if (!string.Equals(ComputeHash(p), e.Hash, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("Plik z paczki ma zly SHA-256.", e.File);
        }
        Log($"Zweryfikowano {needed.Count} plikow z paczki.");
    }

    /// <summary>
    /// Records one applied change: the destination and where its previous content was moved, or
    /// null when the file was newly created.
    /// </summary>
    private readonly struct Swap
    {
        public readonly string Dest;
        public readonly string? Backup;
        public Swap(string dest, string? backup) { Dest = dest; Backup = backup; }
    }

    /// <summary>
    /// Moves verified files into the client folder one by one, recording each change so a failure
    /// part way through can be undone.
    /// </summary>
    private void ApplyFiles(string extractDir, List<ManifestEntry> needed, CancellationToken ct)
    {
        var clientFolder = LauncherConfig.ClientFolderPath;
        // The trailing separator keeps the containment check from accepting a sibling folder whose
        // name starts with the client folder's name.
        var clientFull = Path.GetFullPath(clientFolder) + Path.DirectorySeparatorChar;

        var applied = new List<Swap>(); // (cel, kopia zapasowa lub null jesli plik nowy)
        var i = 0;
        try
        {
            foreach (var entry in needed)
            {
                ct.ThrowIfCancellationRequested();
                var rel = entry.File.Replace('/', Path.DirectorySeparatorChar);
                var src = Path.Combine(extractDir, rel);
                // The full path is resolved so that any path trick is caught by the prefix check
                // below.
                var dest = Path.GetFullPath(Path.Combine(clientFolder, rel));

                if (!dest.StartsWith(clientFull, StringComparison.OrdinalIgnoreCase))
                    throw new UpdateException("Proba zapisu poza folderem klienta.", entry.File);

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

                if (File.Exists(dest))
                {
                    // Kopia zapasowa + podmiana pliku (File.Replace z kopia zapasowa).
                    var backup = Path.Combine(LauncherConfig.BackupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    // File.Replace moves the current file to the backup path and the extracted
                    // file into its place in a single call.
                    File.Replace(src, dest, backup, ignoreMetadataErrors: true);
                    applied.Add(new Swap(dest, backup));
                }
                else
                {
                    // New files are moved rather than copied, which consumes the extracted copy.
                    File.Move(src, dest);
                    applied.Add(new Swap(dest, null));
                }

                i++;
                Report(new Progress
                {
                    Phase = "Podmiana plikow klienta...",
                    Percent = (int)(i * 100.0 / needed.Count),
                    FilesDone = i,
                    FilesTotal = needed.Count,
                    CurrentFile = entry.File
                });
            }
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation between files, lands here and undoes every
            // applied swap.
            Log("Blad w trakcie podmiany - wycofuje zmiany...");
            Rollback(applied);
            // UpdateExceptions keep their own message; other errors are wrapped with a note that
            // changes were rolled back.
            if (ex is UpdateException) throw;
            throw new UpdateException(
                "Podmiana plikow klienta nie powiodla sie - zmiany zostaly wycofane.", ex.Message, ex);
        }
    }

    private void Rollback(List<Swap> applied)
    {
        // Swaps are undone newest first, the reverse of the order in which they were applied.
        for (var i = applied.Count - 1; i >= 0; i--)
        {
            var a = applied[i];
            try
            {
                // A newly created file is simply deleted to restore the previous state.
                if (a.Backup == null)
                {
                    if (File.Exists(a.Dest)) File.Delete(a.Dest);
                }
                else if (File.Exists(a.Backup))
                {
                    // If the backup is missing, the current file is left as it is; individual
                    // failures are logged and the loop continues.
                    if (File.Exists(a.Dest)) File.Delete(a.Dest);
                    File.Move(a.Backup, a.Dest);
                }
            }
            catch (Exception ex)
            {
                Log("Nie udalo sie wycofac " + Path.GetFileName(a.Dest) + ": " + ex.Message);
            }
        }
        Log($"Wycofano {applied.Count} podmian.");
    }

    /// <summary>Usuwa pliki w folderze klienta spoza manifestu (stare pliki, osierocona data).</summary>
    private int CleanupExtraFiles(Manifest manifest, CancellationToken ct)
    {
        // Deletes every file under the client folder that is neither listed in the manifest nor
        // protected, and returns how many were removed.
        var clientFolder = LauncherConfig.ClientFolderPath;
        if (!Directory.Exists(clientFolder)) return 0;

        var manifestSet = new HashSet<string>(
            manifest.Files.Select(f => NormaliseRel(f.File)), StringComparer.OrdinalIgnoreCase);

        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(clientFolder, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            // Relative paths are normalised the same way as manifest entries so the set lookup
            // matches.
            var rel = NormaliseRel(Path.GetRelativePath(clientFolder, file));
            if (manifestSet.Contains(rel)) continue;
            if (IsProtected(rel)) continue;

            // Files that cannot be deleted are logged and do not stop cleanup.
            try { File.Delete(file); removed++; }
            catch (Exception ex) { Log("Nie mozna usunac " + rel + ": " + ex.Message); }
        }

        CleanupEmptyDirs(clientFolder);
        return removed;
    }

    /// <summary>
    /// Sorting by descending path length handles child folders before their parents, so a parent
    /// that empties out is also removed in the same pass.
    /// </summary>
    private static void CleanupEmptyDirs(string root)
    {
        foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                                     .OrderByDescending(d => d.Length))
        {
            try
            {
                // The trailing backslash lets a directory match protected prefix entries such as
                // "x\" exactly as files under it would.
                if (IsProtected(NormaliseRel(Path.GetRelativePath(root, dir)) + "\\")) continue;
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
            catch { /* katalog moze byc uzywany */ }
        }
    }

    /// <summary>
    /// Writes the manifest to a temporary file first and then swaps it in, so an interrupted write
    /// does not truncate the existing local copy.
    /// </summary>
    private void SaveLocalManifest(Manifest manifest)
    {
        try
        {
            Directory.CreateDirectory(LauncherConfig.LauncherDataDir);
            var tmp = LauncherConfig.LocalManifestPath + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(manifest, Formatting.Indented));
            if (File.Exists(LauncherConfig.LocalManifestPath))
                File.Replace(tmp, LauncherConfig.LocalManifestPath, null);
            else
                File.Move(tmp, LauncherConfig.LocalManifestPath);

            // The version recorded in launcher state is only updated after the manifest file has
            // been written.
            var state = LauncherState.Load();
            state.LastManifestVersion = manifest.Version;
            state.Save();
        }
        catch (Exception ex)
        {
            // A failure here is only logged; the client files are already updated and the run
            // still ends as successful.
            Log("Uwaga: nie udalo sie zapisac lokalnego manifestu: " + ex.Message);
        }
    }

    // ---------------- Helpers ----------------

    private static void ResetWorkDirs()
    {
        // Deletion errors are ignored, but the later CreateDirectory calls still throw if the
        // folders cannot be created.
        SafeDeleteDir(LauncherConfig.TempDir);
        SafeDeleteDir(LauncherConfig.BackupDir);
        Directory.CreateDirectory(LauncherConfig.TempDir);
        Directory.CreateDirectory(LauncherConfig.BackupDir);
    }

    /// <summary>
    /// Any error, such as a file locked by another process, is swallowed so cleanup never masks the
    /// real outcome of a run.
    /// </summary>
    private static void SafeDeleteDir(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Bytes are converted to mebibytes with one decimal; 1,572,864 bytes gives "1.5".
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1024.0 / 1024.0).ToString("0.0");

    /// <summary>
    /// Produces a backslash-separated path without a leading slash on every platform; null becomes
    /// an empty string.
    /// </summary>
    internal static string NormaliseRel(string rel) =>
        (rel ?? string.Empty).Replace('/', '\\').TrimStart('\\');

    /// <summary>Sciezka wzgledna dopuszczona do zapisu - bez "..", ":" i wiodacego ukosnika.</summary>
    internal static bool IsSafeRelativePath(string rel)
    {
        // Any colon is rejected, covering drive letters as well as alternate data stream syntax.
        if (string.IsNullOrWhiteSpace(rel)) return false;
        if (rel.Contains(':')) return false;                 // "C:\...", "D:..."
        if (rel.StartsWith("/") || rel.StartsWith("\\")) return false;
        // Both separator styles are split the same way, so "a\..\b" and "a/../b" are both
        // rejected.
        foreach (var part in rel.Replace('\\', '/').Split('/'))
        {
            if (part == "..") return false;
            // Segments with leading or trailing whitespace are rejected, for example "data/
            // x.dat"; empty segments from "a//b" pass.
            if (part.Length > 0 && part.Trim() != part) return false;
        }
        return true;
    }

    /// <summary>Sciezka wzgledna (uzywaj NormaliseRel) zaczynajaca sie od chronionego prefiksu.</summary>
    internal static bool IsProtected(string relPath)
    {
        // Entries ending in a backslash act as folder prefixes; others must match the whole path.
        // For example, "x\" matches "x\y.dat" but not "xy.dat".
        foreach (var p in LauncherConfig.ProtectedRelativePaths)
        {
            var prot = NormaliseRel(p);
            if (prot.EndsWith("\\"))
            {
                if (relPath.StartsWith(prot, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (string.Equals(relPath, prot, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the SHA-256 as uppercase hex; every caller compares it case-insensitively with
    /// manifest hashes.
    /// </summary>
    public static string ComputeHash(string path)
    {
        using var sha = SHA256.Create();
        // FileShare.Read makes the open fail if another process holds the file for writing, which
        // Scan treats as a changed file.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        return Convert.ToHexString(sha.ComputeHash(fs));
    }
}
