namespace AldaNo.Core.Helpers;

/// <summary>
/// Atomic file replace helpers shared across stores.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="path"/> atomically. A single
    /// <c>File.WriteAllTextAsync(path, ...)</c> truncates the destination and writes
    /// sequentially, so SIGKILL / power loss mid-flight leaves the file
    /// empty. We stage to a sibling temp file and <c>File.Move(temp, path,
    /// overwrite: true)</c>, which on POSIX is a single <c>rename(2)</c> call (atomic
    /// wrt crashes) and on Windows lowers to <c>MoveFileExW(MOVEFILE_REPLACE_EXISTING)</c>.
    /// </summary>
    public static async System.Threading.Tasks.Task WriteAllTextAsync(string path, string content, System.Threading.CancellationToken ct = default)
    {
        // The full path is resolved first, so a bare file name still yields its containing
        // directory.
        var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

        // The random 8-hex suffix keeps concurrent writers apart. The sibling location keeps the
        // move on the same volume.
        var tempPath = path + ".tmp-" + System.Guid.NewGuid().ToString("N")[..8];
        try
        {
            await System.IO.File.WriteAllTextAsync(tempPath, content, ct);
            System.IO.File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // Cleanup failures are swallowed so the original exception, including cancellation, is
            // rethrown unchanged.
            try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); }
            catch { /* best-effort cleanup */ }
            throw;
        }
    }

    /// <summary>
    /// Moves the file or folder <paramref name="sourcePath"/> to <paramref name="destinationPath"/>
    /// only when nothing is there yet. False, with the source left in place, when the destination
    /// exists (also when it appears during the move).
    /// </summary>
    public static System.Threading.Tasks.Task<bool> TryPublishNoReplaceAsync(string sourcePath, string destinationPath, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (System.IO.File.Exists(destinationPath) || System.IO.Directory.Exists(destinationPath))
            return System.Threading.Tasks.Task.FromResult(false);
        try
        {
            if (System.IO.Directory.Exists(sourcePath)) System.IO.Directory.Move(sourcePath, destinationPath);
            else System.IO.File.Move(sourcePath, destinationPath, overwrite: false);
            return System.Threading.Tasks.Task.FromResult(true);
        }
        catch (System.IO.IOException) when (System.IO.File.Exists(destinationPath) || System.IO.Directory.Exists(destinationPath))
        {
            return System.Threading.Tasks.Task.FromResult(false);
        }
    }
}
