using System.Text.Json;
using System.Text.Json.Serialization;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services;

/// <summary>
/// Persists background AI health (BPA) analysis per model under the project's <c>.sm</c> folder.
/// Entries are keyed by <c>(modelKey, source)</c>:
/// <list type="bullet">
/// <item><description>a finished analysis is remembered as the source's findings so reopening
/// the model tab shows the last report without re-querying the model; and</description></item>
/// <item><description>a finding can be recorded as <i>resolved</i> for that model/source, which
/// filters it out of every later re-read.</description></item>
/// </list>
/// <para>This cache is a per-user artefact and must NOT be committed to source control;
/// the <c>.sm</c> folder gets its own <c>.gitignore</c>.
/// Refreshes replace the model/source's recorded findings wholesale.</para>
/// </summary>
public class ModelHealthAiCacheService
{
    private const string CacheDirName = ".sm";
    private const string CacheFileName = "health-ai-cache.json";

    private readonly DebugLogService _log;
    private readonly Dictionary<string, CacheDoc> _mem = new();

    public ModelHealthAiCacheService(DebugLogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Enums are stored as names, and reading ignores property name case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The cached findings for <c>(modelKey, source)</c> that still apply, with resolved
    /// ones filtered out. Empty if nothing is cached or <paramref name="projectFolder"/> is empty.
    /// </summary>
    public IReadOnlyList<BpaFinding> GetActiveFindings(string projectFolder, string modelKey, string source)
    {
        if (string.IsNullOrEmpty(projectFolder)) return Array.Empty<BpaFinding>();
        var doc = Load(projectFolder);
        if (!doc.Entries.TryGetValue(EntryKey(modelKey, source), out var entry) || entry.Findings.Count == 0)
            return Array.Empty<BpaFinding>();

        var resolved = entry.Resolved.ToHashSet();
        return entry.Findings.Where(f => !resolved.Contains(FindingKey(f))).ToList();
    }

    /// <summary>Replaces the cached findings for <c>(modelKey, source)</c> with a fresh analysis.</summary>
    public void SaveScan(string projectFolder, string modelKey, string source,
        IReadOnlyList<BpaFinding> findings)
    {
        if (string.IsNullOrEmpty(projectFolder)) return;
        var doc = Load(projectFolder);
        // Starting with an empty resolved list means findings resolved earlier show up again if
        // the new scan reports them.
        doc.Entries[EntryKey(modelKey, source)] = new CacheEntry
        {
            Findings = findings.ToList(),
            Resolved = new List<string>(),
        };
        Persist(projectFolder, doc);
    }

    /// <summary>Marks one finding as fixed for this model/source so it stops showing up.
    /// Safe to call repeatedly.</summary>
    public void Resolve(string projectFolder, string modelKey, string source, BpaFinding finding)
    {
        if (string.IsNullOrEmpty(projectFolder)) return;
        var doc = Load(projectFolder);
        // With no cached scan there is nothing to attach the resolution to, so the call does
        // nothing.
        if (!doc.Entries.TryGetValue(EntryKey(modelKey, source), out var entry)) return;
        var key = FindingKey(finding);
        // Skipping an already-resolved key avoids a duplicate and a needless rewrite of the file.
        if (entry.Resolved.Contains(key)) return;
        entry.Resolved.Add(key);
        Persist(projectFolder, doc);
    }

    /// <summary>
    /// Keys are joined with "|", so a model key or source containing "|" can map onto another
    /// pair's entry.
    /// </summary>
    private static string EntryKey(string modelKey, string source) => $"{modelKey}|{source}";
    /// <summary>
    /// Two findings with the same object path and name share one key, so resolving one hides both.
    /// </summary>
    private static string FindingKey(BpaFinding f) => $"{f.ObjectPath}|{f.Name}";

    private static string CacheFilePath(string projectFolder) =>
        Path.Combine(projectFolder, CacheDirName, CacheFileName);

    private CacheDoc Load(string projectFolder)
    {
        // The in-memory copy is loaded once per project folder and then always wins, so edits made
        // to the file by another process are not seen until a new service instance loads it.
        if (_mem.TryGetValue(projectFolder, out var hit)) return hit;
        try
        {
            var path = CacheFilePath(projectFolder);
            var doc = File.Exists(path)
                ? JsonSerializer.Deserialize<CacheDoc>(File.ReadAllText(path), JsonOpts) ?? new CacheDoc()
                : new CacheDoc();
            _mem[projectFolder] = doc;
            return doc;
        }
        catch (Exception ex)
        {
            _log.LogError("ModelHealthAiCache", $"Failed to load AI health cache: {ex.Message}", ex.ToString());
            var doc = new CacheDoc();
            _mem[projectFolder] = doc;
            return doc;
        }
    }

    private void Persist(string projectFolder, CacheDoc doc)
    {
        try
        {
            var dir = Path.Combine(projectFolder, CacheDirName);
            Directory.CreateDirectory(dir);
            // The ignore file is written before the cache file so the cache is never left in a
            // folder that source control would pick up.
            EnsureGitignore(dir);
            // Any IO or serialization failure is only logged, and the in-memory document keeps the
            // change, so reads in this session still reflect it.
            File.WriteAllText(CacheFilePath(projectFolder), JsonSerializer.Serialize(doc, JsonOpts));
        }
        catch (Exception ex)
        {
            _log.LogError("ModelHealthAiCache", $"Failed to save AI health cache: {ex.Message}", ex.ToString());
        }
    }

    /// <summary>Per-user artefact — never commit it.</summary>
    private static void EnsureGitignore(string dir)
    {
        var ignorePath = Path.Combine(dir, ".gitignore");
        if (!File.Exists(ignorePath))
            File.WriteAllText(ignorePath, "*\n");
    }

    private sealed class CacheDoc
    {
        public Dictionary<string, CacheEntry> Entries { get; set; } = new();
    }

    private sealed class CacheEntry
    {
        public List<BpaFinding> Findings { get; set; } = new();
        public List<string> Resolved { get; set; } = new();
    }
}
