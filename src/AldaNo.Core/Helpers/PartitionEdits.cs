using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Pure, side-effect-free decisions behind the Partition Editor.
///
/// This type reads a partition's editable source text and decides whether the editor's
/// working copy holds unsaved edits. It needs no live SSAS/PBI connection, so it can be
/// unit-tested on its own, and the editor view contains none of this logic.
/// </summary>
public static class PartitionEdits {
    /// <summary>The partition's current source body — the M expression, SQL query, DAX
    /// expression, or named-entity reference, whichever kind it is. This is the
    /// editable text the editor shows and writes back; name and mode/trigger are carried
    /// separately.</summary>
    public static string SourceText(Partition partition) =>
        partition.Source switch {
            MPartitionSource m => m.Expression ?? "",
            QueryPartitionSource q => q.Query ?? "",
            CalculatedPartitionSource c => c.Expression ?? "",
            EntityPartitionSource e => e.EntityName ?? "",
            _ => "",
        };

    /// <summary>
    /// True when <paramref name="name"/> or <paramref name="sourceText"/> differs from
    /// the partition's name or source text — i.e. the user actually changed something.
    /// A null partition never has unsaved edits; null name or source text count as empty.
    ///
    /// <paramref name="name"/> is trimmed before comparison, unlike <paramref
    /// name="sourceText"/>: the partition name is the model object's own identity, where
    /// leading/trailing whitespace is noise, but the source text is the whole payload,
    /// where it is meaningful content the user expects to commit verbatim.
    /// </summary>
    public static bool HasUnsavedEdits(Partition partition, string name, string sourceText) {
        // A missing partition reports no edits, so callers can ask before any partition is loaded
        // without a null check of their own.
        if (partition == null) return false;
        // Only the entered name is trimmed; the partition's own name is compared as stored, so a
        // stored name with outer whitespace always reads as edited. Source text is compared
        // exactly, so adding one trailing newline counts as an edit. A partition whose source kind
        // is unrecognised reads as "", and an empty entry there is not an edit.
        return (name ?? "").Trim() != partition.Name || (sourceText ?? "") != SourceText(partition);
    }
}
