using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Applies AI-suggested descriptions to the live model.
/// </summary>
public static class AiDocumentationApplier
{
    /// <summary>Sets a single suggestion's description. Returns false if the target wasn't found.</summary>
    public static bool ApplyOne(Model model, AiDocTargetKind kind, string tableName, string? childName, string description)
    {
        // The name is checked first so that a missing table returns false before the indexer is
        // reached.
        if (!model.Tables.ContainsName(tableName)) return false;
        var table = model.Tables[tableName];

        switch (kind)
        {
            case AiDocTargetKind.Table:
                table.Description = description;
                return true;
            case AiDocTargetKind.Column:
                // For columns and measures, a null child name counts as not found.
                if (childName == null || !table.Columns.ContainsName(childName)) return false;
                table.Columns[childName].Description = description;
                return true;
            case AiDocTargetKind.Measure:
                if (childName == null || !table.Measures.ContainsName(childName)) return false;
                table.Measures[childName].Description = description;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Applies all suggestions; returns how many were successfully set.</summary>
    public static int Apply(Model model, IEnumerable<AiDocSuggestion> suggestions)
    {
        int count = 0;
        foreach (var s in suggestions)
        {
            // Suggestions are applied in order. Two suggestions for the same target both count,
            // and the later description wins.
            if (ApplyOne(model, s.Kind, s.TableName, s.ChildName, s.SuggestedDescription)) count++;
        }
        return count;
    }
}
