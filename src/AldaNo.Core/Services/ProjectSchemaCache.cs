using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Models.Ontology;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Caches the <see cref="OntologySchema"/> for each model in a project.
/// Invalidates entries when the model file's last-write timestamp changes
/// (TMDL: the latest stamp of any child file counts).
/// </summary>
public class ProjectSchemaCache
{
    private readonly IModelService _modelService;
    private readonly ILogger<ProjectSchemaCache> _logger;
    private readonly ConcurrentDictionary<string, Entry> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    public ProjectSchemaCache(IModelService modelService, ILogger<ProjectSchemaCache> logger)
    {
        _modelService = modelService;
        _logger = logger;
    }

    public async Task<OntologySchema?> GetAsync(string modelPath, string displayName, CancellationToken ct = default)
    {
        // A null stamp means missing path, TMDL folder with no .tmdl files, or an IO failure;
        // nothing is cached then.
        DateTime? stamp = CurrentStampUtc(modelPath);
        if (stamp is null)
        {
            return null;
        }

        // The lock-free read serves hits; only an equal stamp counts, so an older cached stamp
        // also triggers a reload.
        if (_byPath.TryGetValue(modelPath, out Entry? hit) && hit.StampUtc == stamp)
        {
            return hit.Schema;
        }

        // Single-flight on cache miss so concurrent invokes don't all open the
        // same model.
        await _loadGate.WaitAsync(ct);
        try
        {
            // Re-check after we got the lock.
            if (_byPath.TryGetValue(modelPath, out hit) && hit.StampUtc == stamp)
            {
                return hit.Schema;
            }

            OntologySchema? schema = null;
            try
            {
                // The gate is global, so loads of different models also run one at a time.
                var state = modelPath.EndsWith(".bim", StringComparison.OrdinalIgnoreCase)
                    ? await _modelService.OpenBimAsync(modelPath)
                    : await _modelService.OpenTmdlFolderAsync(modelPath);
                Microsoft.AnalysisServices.Tabular.Model? tom = state.TomModel?.Model;
                if (tom is not null)
                {
                    schema = OntologySchema.FromTom(displayName, tom);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read schema from {Path}", modelPath);
            }

            // A failed or empty read is cached as a null schema under this stamp, so it is not
            // retried until the files change.
            _byPath[modelPath] = new Entry(stamp.Value, schema);
            return schema;
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Entries are never removed otherwise; this is the only way to drop paths that no longer
    /// exist.
    /// </summary>
    public void InvalidateAll() => _byPath.Clear();

    // For .bim: a single file. For TMDL: the latest write time across the
    // *.tmdl files under the folder.
    private static DateTime? CurrentStampUtc(string modelPath)
    {
        try
        {
            if (File.Exists(modelPath))
            {
                return File.GetLastWriteTimeUtc(modelPath);
            }
            if (Directory.Exists(modelPath))
            {
                var tmdl = Directory.EnumerateFiles(modelPath, "*.tmdl", SearchOption.AllDirectories).ToList();
                // Example: files stamped 10:00 and 10:05 give 10:05; an edit to any one raises the
                // max and invalidates. A deletion that leaves the max unchanged does not.
                return tmdl.Count == 0 ? null : tmdl.Max(File.GetLastWriteTimeUtc);
            }
        }
        catch
        {
            // file access raced with an edit; treat as unknown and re-read next invoke
        }
        return null;
    }

    private sealed record Entry(DateTime StampUtc, OntologySchema? Schema);
}
