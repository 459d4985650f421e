using System.Diagnostics;
using System.IO;

namespace ZenroBex;

/// <summary>
/// Sprawdzanie czy otclient.exe jest uruchomiony albo czy inny proces trzyma plik zablokowany.
/// </summary>
public static class ClientLock
{
    /// <summary>True gdy wykryto, ze klient jest obecnie uruchomiony.</summary>
    public static bool IsClientRunning(out string? details)
    {
        details = null;
        string exePath = LauncherConfig.ClientExePath;

        // Matches by name first, then by full module path, so an otclient.exe started from a
        // different folder does not count as running.
        foreach (var p in SafeGetProcessesByName(Path.GetFileNameWithoutExtension(LauncherConfig.ClientExeName)))
        {
            try
            {
                string? modulePath = p.MainModule?.FileName;
                if (modulePath != null && string.Equals(Path.GetFullPath(modulePath), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase))
                {
                    details = $"proces {p.ProcessName} (PID {p.Id})";
                    return true;
                }
            }
            catch
            {
                // MainModule moze byc niedostepny dla procesow innego uzytkownika - zakladamy ze to klient
                details = $"proces {p.ProcessName} (PID {p.Id})";
                return true;
            }
            finally
            {
                // Each Process from the array is disposed here, including on both early returns.
                p.Dispose();
            }
        }

        // Fallback when no matching process is found: an exclusive open that fails means something
        // still holds the executable.
        if (File.Exists(exePath) && IsFileLocked(exePath))
        {
            details = $"{Path.GetFileName(exePath)} jest zablokowany przez inny proces";
            return true;
        }

        return false;
    }

    private static Process[] SafeGetProcessesByName(string name)
    {
        try { return Process.GetProcessesByName(name); }
        catch { return Array.Empty<Process>(); }
    }

    /// <summary>True gdy plik istnieje ale nie mozna go otworzyc do zapisu (locked).</summary>
    public static bool IsFileLocked(string path)
    {
        try
        {
            // ReadWrite with FileShare.None fails while any other handle is open on the file,
            // which is the lock test; the stream is closed at once.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>Podzbior podanych sciezek, ktorych plik istnieje i jest zablokowany (max 10).</summary>
    public static string[] FindLocked(IEnumerable<string> relativePaths)
    {
        // Manifest-style '/' paths are converted before combining. The query is lazy, so Take(10)
        // stops probing files after ten locked hits.
        return relativePaths
            .Select(rel => Path.Combine(LauncherConfig.ClientFolderPath, rel.Replace('/', Path.DirectorySeparatorChar)))
            .Where(File.Exists)
            .Where(IsFileLocked)
            .Select(full => Path.GetRelativePath(LauncherConfig.ClientFolderPath, full))
            .Take(10)
            .ToArray();
    }
}
