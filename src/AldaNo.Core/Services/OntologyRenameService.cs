using System.Text.RegularExpressions;
using AldaNo.Core.Models.Ontology;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Keeps the project's ontology bindings pointing at model objects that were renamed: a column
/// renamed in a bound table, or a whole model renamed. Only files that change are rewritten.
/// </summary>
public class OntologyRenameService
{
    private readonly IOntologyService _ontologies;
    private readonly DebugLogService _debugLog;

    public OntologyRenameService(IOntologyService ontologies, DebugLogService debugLog)
    {
        _ontologies = ontologies;
        _debugLog = debugLog;
    }

    /// <summary>
    /// Renames the key column <paramref name="oldName"/> to <paramref name="newName"/> in every
    /// binding to <paramref name="tableName"/> of one of <paramref name="modelNames"/>. Returns the
    /// number of bindings changed.
    /// </summary>
    public Task<int> HandleColumnRenameAsync(string? ontologyRoot, IReadOnlyCollection<string> modelNames,
        string tableName, string oldName, string newName) =>
        RewriteBindingsAsync(ontologyRoot, (doc, binding) =>
        {
            if (!modelNames.Contains(binding.Model ?? "", StringComparer.OrdinalIgnoreCase)
                || !Same(binding.Table, tableName) || binding.KeyColumns is null) return false;
            var changed = false;
            for (var i = 0; i < binding.KeyColumns.Count; i++)
            {
                var renamed = RenameKeyPart(binding.KeyColumns[i], oldName, newName);
                if (renamed == binding.KeyColumns[i]) continue;
                binding.KeyColumns[i] = renamed;
                changed = true;
            }
            return changed;
        }, _ => false);

    /// <summary>
    /// Points every binding and member-model entry naming <paramref name="fromName"/> at
    /// <paramref name="toName"/>. Returns the number of bindings changed.
    /// </summary>
    public Task<int> HandleModelRenameAsync(string projectFolder, string fromName, string toName) =>
        RewriteBindingsAsync(projectFolder, (doc, binding) =>
        {
            if (!Same(binding.Model, fromName)) return false;
            binding.Model = toName;
            return true;
        }, doc =>
        {
            var index = doc.MemberModels.FindIndex(m => Same(m, fromName));
            if (index < 0) return false;
            doc.MemberModels[index] = toName;
            return true;
        });

    private async Task<int> RewriteBindingsAsync(string? projectFolder,
        Func<OntologyDocument, OntologyBinding, bool> rewriteBinding, Func<OntologyDocument, bool> rewriteDocument)
    {
        if (string.IsNullOrEmpty(projectFolder)) return 0;
        var total = 0;
        foreach (var info in _ontologies.List(projectFolder))
        {
            OntologyDocument doc;
            // An unreadable file is skipped so the others are still updated.
            try { doc = _ontologies.Load(info.FilePath); }
            catch (Exception ex)
            {
                _debugLog.LogWarning("OntologyRename", $"Skipped unreadable ontology {info.FilePath}: {ex.Message}");
                continue;
            }

            var changed = doc.Entities.SelectMany(e => e.Bindings).Count(b => rewriteBinding(doc, b));
            var documentChanged = rewriteDocument(doc);
            if (changed == 0 && !documentChanged) continue;
            await _ontologies.SaveAsync(doc, info.FilePath);
            total += changed;
            _debugLog.Log("OntologyRename", $"Updated {changed} binding(s) in {info.FilePath}");
        }
        return total;
    }

    /// <summary>
    /// A key entry may name several columns joined by '+' or ',' (see <see cref="OntologyKeys"/>);
    /// each part naming the old column is renamed, separators and spacing kept.
    /// </summary>
    private static string RenameKeyPart(string key, string oldName, string newName) =>
        string.Concat(Regex.Split(key, "([+,])").Select(part => Same(part.Trim(), oldName) ? part.Replace(part.Trim(), newName) : part));

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
