/*
 * Compares two tabular databases by serializing each to its own temporary TMDL folder and matching
 * the files by relative path. DiffAsTmdl reports each file that was added, removed or changed
 * going from local to remote. BuildMergedModel starts from the local serialization, applies the
 * remote version of each selected file (or deletes it), and deserializes the result into a new
 * database. Both methods remove their temp folders in a finally block, whether they succeed or
 * throw.
 */
using System.IO;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Implements <see cref="IModelDiffService"/> by serializing two in-memory models to TMDL
/// folders and comparing them file-by-file. Each model gets its own temp directory per
/// call, removed again afterwards.
/// </summary>
public class ModelDiffService : IModelDiffService
{
    private readonly ILogger<ModelDiffService> _logger;

    public ModelDiffService(ILogger<ModelDiffService> logger)
    {
        _logger = logger;
    }

    public List<ModelFileDiff> DiffAsTmdl(Database local, Database remote)
    {
        // The first eight hex characters of a fresh GUID give each call its own local and remote
        // folder.
        var localDir = Path.Combine(Path.GetTempPath(), $"sme-diff-local-{Guid.NewGuid().ToString("N")[..8]}");
        var remoteDir = Path.Combine(Path.GetTempPath(), $"sme-diff-remote-{Guid.NewGuid().ToString("N")[..8]}");
        try
        {
            Directory.CreateDirectory(localDir);
            Directory.CreateDirectory(remoteDir);
            TmdlSerializer.SerializeDatabaseToFolder(local, localDir);
            TmdlSerializer.SerializeDatabaseToFolder(remote, remoteDir);

            var localFiles = GetRelativeFiles(localDir);
            var remoteFiles = GetRelativeFiles(remoteDir);
            // The union also covers files that exist on only one side, and sorting makes the
            // result follow path order.
            var allPaths = localFiles.Keys.Union(remoteFiles.Keys).OrderBy(f => f).ToList();

            var diffs = new List<ModelFileDiff>();
            foreach (var path in allPaths)
            {
                var localHas = localFiles.TryGetValue(path, out var localFullPath);
                var remoteHas = remoteFiles.TryGetValue(path, out var remoteFullPath);
                // A side that lacks the file reads as an empty string, which the ModelFileDiff for
                // Added or Removed carries.
                var localContent = localHas ? File.ReadAllText(localFullPath!) : "";
                var remoteContent = remoteHas ? File.ReadAllText(remoteFullPath!) : "";

                // A file only in remote is Added and a file only in local is Removed; files with
                // identical text produce no entry.
                if (!localHas)
                    diffs.Add(new ModelFileDiff(path, "", remoteContent, DiffChangeType.Added));
                else if (!remoteHas)
                    diffs.Add(new ModelFileDiff(path, localContent, "", DiffChangeType.Removed));
                else if (localContent != remoteContent)
                    diffs.Add(new ModelFileDiff(path, localContent, remoteContent, DiffChangeType.Modified));
            }

            _logger.LogInformation("TMDL diff complete: {Changed} changed files out of {Total} total", diffs.Count, allPaths.Count);
            return diffs;
        }
        finally
        {
            TryDeleteDirectory(localDir);
            TryDeleteDirectory(remoteDir);
        }
    }

    public Database BuildMergedModel(Database local, Database remote, IReadOnlyCollection<string> selectedFiles)
    {
        var workDir = Path.Combine(Path.GetTempPath(), $"sme-merge-local-{Guid.NewGuid().ToString("N")[..8]}");
        var remoteDir = Path.Combine(Path.GetTempPath(), $"sme-merge-remote-{Guid.NewGuid().ToString("N")[..8]}");
        try
        {
            Directory.CreateDirectory(workDir);
            Directory.CreateDirectory(remoteDir);
            TmdlSerializer.SerializeDatabaseToFolder(local, workDir);
            TmdlSerializer.SerializeDatabaseToFolder(remote, remoteDir);

            // Unselected files keep their local content, and a selected path found in neither
            // folder is ignored.
            foreach (var relativePath in selectedFiles)
            {
                // Selected paths use the '/' form produced by GetRelativeFiles, so they are turned
                // back into the OS separator here.
                var workPath = Path.Combine(workDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
                var remotePath = Path.Combine(remoteDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(remotePath))
                {
                    // A remote-only file may sit in a folder the local serialization never
                    // created.
                    Directory.CreateDirectory(Path.GetDirectoryName(workPath)!);
                    File.Copy(remotePath, workPath, overwrite: true);
                }
                else if (File.Exists(workPath))
                {
                    File.Delete(workPath);
                }
            }

            // This must run before the finally block deletes workDir.
            var merged = TmdlSerializer.DeserializeDatabaseFromFolder(workDir);
            _logger.LogInformation("Merged model built from {Selected} selected file(s)", selectedFiles.Count);
            return merged;
        }
        finally
        {
            TryDeleteDirectory(workDir);
            TryDeleteDirectory(remoteDir);
        }
    }

    private static Dictionary<string, string> GetRelativeFiles(string rootDir)
    {
        // With OrdinalIgnoreCase, two paths that differ only in letter case count as the same
        // file.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var full in Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories))
        {
            // Separators are normalized to '/' so keys from both folders match, and callers get
            // one stable path format.
            var rel = Path.GetRelativePath(rootDir, full).Replace('\\', '/');
            map[rel] = full;
        }
        return map;
    }

    private void TryDeleteDirectory(string path)
    {
        // A failed cleanup is only logged, so it cannot replace the method's result or hide an
        // exception already in flight.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to clean up temp diff directory: {Path}", path); }
    }
}
