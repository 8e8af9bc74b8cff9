using AldaNo.Core;

namespace AldaNo.Core.Models;

// A single named factor contributing to an overall score.
//   Value         — earned 0.0–1.0 from the model's actual content
//   WeightPercent — the percentage weight of this factor
public record ScoreFactor(
    string Name,        // e.g. "Description Coverage", "No Many-to-Many"
    double Value,       // 0.0–1.0 — the metric earned from the model
    int WeightPercent   // percentage weight
)
{
    /// <summary>
    /// A Value of 0.75 at weight 40 gives 30 points, so factors whose weights sum to 100 contribute
    /// at most 100 points in total.
    /// </summary>
    public double Points => Value * WeightPercent; // contribution to the score
}

/// <summary>
/// Holds both scores, each with its own tier and factor list.
/// </summary>
public record BpaReport(
    double AiReadinessScore,
    AiReadinessTier Tier,
    double ModelQualityScore,
    AiReadinessTier QualityTier,
    IReadOnlyList<ScoreFactor> AiFactors,
    IReadOnlyList<ScoreFactor> QualityFactors,
    IReadOnlyList<BpaFinding> Findings,
    DateTime ComputedAt,
    bool IncludedAiChecks = false
);
