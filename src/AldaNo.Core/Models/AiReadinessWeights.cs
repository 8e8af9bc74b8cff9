/*
 * Holds the percentage weights behind two scores, AI readiness and model quality, and the
 * model-health settings that group them. Each weight set reports its total through Sum and passes
 * IsValid only when that total is exactly 100 and no weight is negative. ModelHealthSettings holds
 * both sets alongside display toggles, severity filters and disabled rule ids. Its migration
 * method pulls an older set totalling 105 back to 100 by cutting one weight by 5.
 */
namespace AldaNo.Core.Models;

public class AiReadinessWeights
{
    public int DescriptionCoverage { get; set; } = 40;   // must sum to 100
    public int NoManyToMany        { get; set; } = 15;
    public int NoBidirectional     { get; set; } = 15;
    public int NoBridgeTables      { get; set; } = 10;
    public int SynonymCoverage     { get; set; } = 10;
    public int DateTablePresent    { get; set; } = 5;
    public int SourceSchemaMatch   { get; set; } = 5;
    /// <summary>
    /// The seven defaults add to 40+15+15+10+10+5+5 = 100, so a freshly constructed set is valid.
    /// </summary>
    public int Sum => DescriptionCoverage + NoManyToMany + NoBidirectional +
                      NoBridgeTables + SynonymCoverage + DateTablePresent + SourceSchemaMatch;
    /// <summary>
    /// The total alone is not enough: weights of 50 and -10 in place of 40 and 0 still sum to 100,
    /// but the non-negative checks reject that set.
    /// </summary>
    public bool IsValid => Sum == 100 && DescriptionCoverage >= 0 && NoManyToMany >= 0 && NoBidirectional >= 0 &&
                           NoBridgeTables >= 0 && SynonymCoverage >= 0 && DateTablePresent >= 0 && SourceSchemaMatch >= 0;
}

public class ModelQualityWeights
{
    public int MeasureDescriptions    { get; set; } = 25;
    public int NamingClarity          { get; set; } = 20;
    public int StructureCleanliness   { get; set; } = 15;
    public int RelationshipHygiene    { get; set; } = 15;
    public int DateTable              { get; set; } = 15;
    public int FormatStringCoverage   { get; set; } = 3;
    public int DisplayFolderCoverage  { get; set; } = 2;
    public int SourceSchemaMatch      { get; set; } = 5;
    /// <summary>
    /// The eight defaults add to 25+20+15+15+15+3+2+5 = 100.
    /// </summary>
    public int Sum => MeasureDescriptions + NamingClarity + StructureCleanliness + RelationshipHygiene +
                      DateTable + FormatStringCoverage + DisplayFolderCoverage + SourceSchemaMatch;
    public bool IsValid => Sum == 100 && MeasureDescriptions >= 0 && NamingClarity >= 0 && StructureCleanliness >= 0 &&
                           RelationshipHygiene >= 0 && DateTable >= 0 && FormatStringCoverage >= 0 && DisplayFolderCoverage >= 0 && SourceSchemaMatch >= 0;
}

public class ModelHealthSettings
{
    public bool AutoComputeOnOpen { get; set; } = true;
    public bool ShowReadinessDots { get; set; } = true;

    public AiReadinessWeights Weights { get; set; } = new();
    public ModelQualityWeights QualityWeights { get; set; } = new();
    public int GrainMismatchThresholdPercent { get; set; } = 100;

    public bool SkipInfo        { get; set; } = false;  // suppress Info-severity findings in report output
    public bool SkipSuggestions { get; set; } = false;  // suppress Suggestion-severity findings in report output

    // Rule-level kill switches — list of rule id strings.
    public List<string> DisabledRuleIds { get; set; } = [];

    /// <summary>
    /// Migrates weights saved before SourceSchemaMatch was added: a set summing to 105 with
    /// SourceSchemaMatch at 5 gives those 5 points back from NoBridgeTables (AI readiness)
    /// or StructureCleanliness (model quality).
    /// </summary>
    public void MigrateSourceSchemaWeight()
    {
        // The AI set is changed only on an exact match. For example, 40+15+15+15+10+5+5 = 105 with
        // NoBridgeTables at 15 becomes 100 once it drops to 10. After that change Sum is 100, so
        // running the migration again does nothing.
        var aiWeights = Weights;
        if (aiWeights is not null
            && aiWeights.Sum == 105 && aiWeights.SourceSchemaMatch == 5 && aiWeights.NoBridgeTables == 15)
        {
            Weights.NoBridgeTables = 10;
        }

        // A null quality set is skipped. For example, 25+20+15+20+15+3+2+5 = 105 with
        // StructureCleanliness at 20 drops it to 15, which gives a total of 100.
        var qualityWeights = QualityWeights;
        if (qualityWeights is not null
            && qualityWeights.Sum == 105 && qualityWeights.SourceSchemaMatch == 5 && qualityWeights.StructureCleanliness == 20)
        {
            QualityWeights.StructureCleanliness = 15;
        }
    }
}
