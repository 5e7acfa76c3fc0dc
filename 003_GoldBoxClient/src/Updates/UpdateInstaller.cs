using System.IO.Compression;

namespace GoldBox.Client.Updates;

/// <summary>
/// Puts a downloaded release (a zip of the install folder's files) in place over the install folder.
/// Each replaced file is kept under <c>.update/old</c> until the install has finished; if any step
/// fails, every file is put back and the error passed on. The next start removes <c>.update</c>.
/// </summary>
public static class UpdateInstaller
{
    const string Work = ".update";

    /// <summary>The install folder: the folder the client's program files stand in.</summary>
    public static string InstallRoot(string baseDir) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));

    /// <summary>Whether files can be written to the install folder.</summary>
    public static bool CanWrite(string root)
    {
        string probe = Path.Combine(root, $".write-test-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Removes what an earlier update left in the install folder.</summary>
    public static void CleanUp(string root)
    {
        string work = Path.Combine(root, Work);
        try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"update leftovers not removed ({ex.Message})");
        }
    }

    /// <summary>Unpacks <paramref name="archive"/> over <paramref name="root"/>; the archive must hold the program.</summary>
    /// <exception cref="InvalidDataException">The archive does not hold <paramref name="relativeProgram"/>.</exception>
    public static void Install(string archive, string root, string relativeProgram)
    {
        string staged = Path.Combine(root, Work, "new");
        string old = Path.Combine(root, Work, "old");
        if (Directory.Exists(staged)) Directory.Delete(staged, recursive: true);
        ZipFile.ExtractToDirectory(archive, staged);
        if (!File.Exists(Path.Combine(staged, relativeProgram)))
            throw new InvalidDataException($"the download holds no {relativeProgram.Replace('\\', '/')}");
        var placed = new List<(string Target, string? Kept)>();
        try
        {
            foreach (string file in Directory.EnumerateFiles(staged, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(staged, file);
                string target = Path.Combine(root, relative);
                string? kept = null;
                if (File.Exists(target))
                {
                    kept = Path.Combine(old, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
                    File.Move(target, kept, overwrite: true);
                }
                placed.Add((target, kept));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target);
            }
            if (!OperatingSystem.IsWindows())
            {
                string program = Path.Combine(root, relativeProgram);
                File.SetUnixFileMode(program, File.GetUnixFileMode(program) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
        }
        catch
        {
            // Newest first, so each file gets back exactly what stood there before.
            for (int i = placed.Count - 1; i >= 0; i--)
            {
                var (target, kept) = placed[i];
                if (File.Exists(target)) File.Delete(target);
                if (kept != null) File.Move(kept, target);
            }
            throw;
        }
    }
}
