/*
 * Produces best-practice findings and two weighted scores, AI readiness and model quality, for a
 * tabular model. Analyze runs the statistics-based rules and, when a TOM model is supplied, the
 * object-level rules, then drops disabled or skipped severities, sorts the rest and builds both
 * scores from factor lists. The per-table score methods reproduce those same factor lists at table
 * scope. Source-schema validation results become a 0–1 health value and error findings through
 * separate static entry points. An optional AI review sends a compact text schema to a resolved
 * completion client, parses JSON findings and retries once with a reformatting prompt. Two rules
 * can be corrected in place on the open model, which then marks the session dirty.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Ai;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Best-practice-analyzer engine: stats-driven rules, TOM rules,
/// optional AI-suggested checks, and safe auto-fixes.
///
/// Rule catalog (id — name — category):
/// [Performance]
///   PERF001 Unnecessary columns imported (hidden, unreferenced column)
///   PERF002 Key or join column not hidden (surfaces to consumers)
///   PERF003 Bidirectional relationship
///   PERF004 Many-to-many relationship
///   PERF005 No partitions defined
/// [DAX Expressions]
///   DAX001 Measure uses IFERROR
///   DAX002 Measure uses deprecated pattern (EARLIER/CONTAINS)
///   DAX003 Measure expression is empty
///   DAX005 Measure references itself recursively
/// [Error Prevention]
///   ERR001 No date table defined
///   ERR002 Date table not marked
///   ERR004 Orphaned table (no relationships)
///   ERR005 Duplicate measure names across tables
///   ERR006 Sort-by column not valid
///   ERR007 Column/measure/hierarchy names collide on a table (publish-blocker)
/// [Maintenance]
///   MNT001 Missing measure description
///   MNT002 Missing table description
///   MNT003 Missing visible column description
///   MNT004 No measures in model
///   MNT005 Measure not in display folder
///   MNT006 No synonyms defined
///   MNT007 Ambiguous field name
///   MNT008 Unreferenced hidden measure
/// [Formatting]
///   FMT001 Measure has no format string
///   FMT002 Numeric column has default summarization
///   FMT003 Inconsistent naming convention
///   FMT004 Name contains problematic characters ($%#@...)
///   FMT005 Measure name starts with number
///   FMT006 Visible column name starts with underscore
///   FMT007 Visible column name uses underscores
/// [Model Structure]
///   STR001 Bridge table pattern
///   STR002 Measure on dimension table
///   STR003 Fact table grain mismatch
///   STR004 Unused inactive relationship
///   STR005 Ambiguous column name
///   STR006 Hidden column used in filter condition (DAX-aware)
/// [AI Readiness]
///   AIR001 Multiple date tables undocumented in ontology
///   AIR002 Complex measure with no description
///   AIR003 Date table with no USERELATIONSHIP references
/// </summary>
public class BestPracticeAnalyzerService
{
    /// <summary>
    /// Optional; used only after an auto-fix succeeds, to mark the model dirty and announce the
    /// change. When null the change is still applied but nothing is notified.
    /// </summary>
    private readonly ModelSessionService? _session;
    /// <summary>
    /// Null means no AI client can be resolved, so IsAiAvailable is false and RunAiChecksAsync
    /// returns a failed outcome before sending any request.
    /// </summary>
    private readonly AiCompletionClientResolver? _aiResolver;
    /// <summary>
    /// Source of the default Summarize By label that the FMT002 correction writes; when null, the
    /// mapper receives a null label.
    /// </summary>
    private readonly ISettingsService? _settings;
    private readonly DebugLogService _debugLog;

    /// <summary>
    /// Second-pass system prompt: it receives the first reply as the user message and must restate
    /// that reply's findings in the same JSON shape ParseAiFindings reads.
    /// </summary>
    private const string RepairSystemPrompt = """
You convert an AI model-review reply into strict JSON and nothing else. Given the reply text, extract every concrete finding it states and output ONLY a JSON object of the form {"findings":[{"name":string,"detail":string,"severity":"Warning"|"Suggestion"|"Info","objectType":"Table"|"Column"|"Measure","objectPath":string,"recommendation":string}]}. objectPath uses Tables/<table>, Tables/<table>/Columns/<col>, or Tables/<table>/Measures/<measure>. Do NOT add commentary, headings, or markdown/code fences. Do NOT invent findings that aren't in the reply. If the reply states no concrete findings, output {"findings":[]}.
""";

    /// <summary>Fires when analysis completes with a report (for telemetry).</summary>
    public event System.Action<BpaReport>? ReportUpdated;

    /// <summary>
    /// Only the debug log is required. Every other dependency defaults to null, which disables, in
    /// turn, session notifications, the AI review and the configured Summarize By value.
    /// </summary>
    public BestPracticeAnalyzerService(
        DebugLogService debugLog,
        ModelSessionService? session = null,
        AiCompletionClientResolver? aiResolver = null,
        ISettingsService? settings = null)
    {
        _debugLog = debugLog;
        _session = session;
        _aiResolver = aiResolver;
        _settings = settings;
    }

    // ---------- Deterministic stats-driven checks ----------

    /// <summary>`tomModel` adds TOM-only rules (empty partitions).
    /// `grainMismatchThresholdPercent` gates STR003 — 100 (default) = only the most extreme
    /// mismatch (a dimension connected to no fact at all), matching prior behavior.</summary>
    public BpaReport Analyze(
        ModelHealthStats stats,
        Microsoft.AnalysisServices.Tabular.Model? tomModel,
        BpaOptions options,
        AiReadinessWeights? weights = null,
        int grainMismatchThresholdPercent = 100,
        ModelQualityWeights? qualityWeights = null,
        double? sourceSchemaHealth = null)
    {
        var findings = new List<BpaFinding>();
        // Stats rules always run; TOM rules add to the same list only when a live model is passed.
        // A stats-only call therefore yields no DAX or FMT findings, and none of PERF001, PERF002,
        // PERF005, ERR004, ERR006, ERR007, MNT001–003, MNT005, MNT008 or AIR002.
        RunStatsRules(stats, findings, grainMismatchThresholdPercent);
        if (tomModel != null) RunTomRules(tomModel, findings);

        // Disabled ids match case-insensitively, so "fmt002" suppresses FMT002; a null list
        // disables nothing.
        var disabled = options.DisabledRuleIds?.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new();
        // Filtering only shapes the findings list. The scores below are computed from the raw
        // stats, so disabled rules and skipped severities never change them. Ties on severity are
        // ordered by rule id with ordinal comparison, so "AIR001" precedes "DAX001".
        var filtered = findings
            .Where(f => !disabled.Contains(f.RuleId))
            .Where(f => !options.SkipInfo || f.Severity != BpaSeverity.Info)
            .Where(f => !options.SkipSuggestions || f.Severity != BpaSeverity.Suggestion)
            .OrderBy(f => f.Severity).ThenBy(f => f.RuleId, StringComparer.Ordinal)
            .ToList();

        // Missing weights, or weights that fail IsValid, are replaced by a default-constructed set
        // rather than rejected, so a bad settings value still produces a score.
        var aiWeights = (weights != null && weights.IsValid) ? weights : new AiReadinessWeights();
        var aiFactors = AiScoreFactors(stats, aiWeights, sourceSchemaHealth);
        var qualityFactors = QualityScoreFactors(stats,
            (qualityWeights != null && qualityWeights.IsValid) ? qualityWeights : new ModelQualityWeights(),
            sourceSchemaHealth);
        // Both tiers come from the same thresholds in TierFor; for example, 0.72 maps to
        // MostlyReady whichever score it is.
        double score = ScoreOf(aiFactors), qualityScore = ScoreOf(qualityFactors);

        var report = new BpaReport(score, TierFor(score),
            qualityScore, TierFor(qualityScore),
            aiFactors, qualityFactors, filtered, DateTime.UtcNow);
        // Subscribers run synchronously on the calling thread before the report is returned.
        ReportUpdated?.Invoke(report);
        return report;
    }

    /// <summary>A scored criterion's 0–1 ratio (have/total), defaulting to 1 (nothing to measure).</summary>
    private static double Ratio(int have, int total) => total > 0 ? (double)have / total : 1;

    /// <summary>0–1 score from already-normalized factors — shared by the whole-model and
    /// per-table scores, so their math can't drift apart.</summary>
    internal static double ScoreOf(IReadOnlyList<ScoreFactor> factors) =>
        Math.Clamp(factors.Sum(f => f.Points) / 100.0, 0, 1);

    /// <summary>0–1 AI-readiness score from the AI-score factors.</summary>
    internal static double ComputeScore(ModelHealthStats stats, AiReadinessWeights w) =>
        ScoreOf(AiScoreFactors(stats, w));

    /// <summary>`sourceSchemaHealth` (0–1, from a schema-validation pass) adds an always-on
    /// "Source schema match" criterion when supplied; `null` (the default) leaves the set
    /// exactly as before. Keep this default in sync with the TOM-free entry point's.</summary>
    internal static IReadOnlyList<ScoreFactor> AiScoreFactors(
        ModelHealthStats stats, AiReadinessWeights w, double? sourceSchemaHealth = null)
    {
        // Ratio returns 1 when there is nothing to measure, so a model with no visible fields gets
        // full description coverage; 30 described out of 40 visible gives 0.75.
        double descrCoverage = Ratio(stats.FieldsWithDescription, stats.TotalVisibleFields);
        double synonymCoverage = Ratio(stats.ObjectsWithSynonyms, stats.TotalSynonymableObjects);
        // Relationship factors are the share of clean relationships: 1 many-to-many out of 4 gives
        // 0.75, and a model with no relationships scores 1.
        double noM2m = stats.TotalRelationships <= 0 ? 1 : 1.0 - (double)stats.ManyToManyRelationships / stats.TotalRelationships;
        double noBidi = stats.TotalRelationships <= 0 ? 1 : 1.0 - (double)stats.BidirectionalRelationships / stats.TotalRelationships;
        // Max keeps the bridge factor at zero or above if the bridge count ever exceeds the table
        // count; 2 bridges among 10 tables gives 0.8.
        double noBridge = stats.TotalTables <= 0 ? 1 : Math.Max(0, 1.0 - (double)stats.BridgeTableCount / stats.TotalTables);
        // Binary: any marked date table earns the full weight, and none earns zero.
        double datePresent = stats.DateTableCount >= 1 ? 1 : 0;
        // Source schema match defaults to 1 when no validation value is supplied. Its weight then
        // counts as fully earned rather than being removed from the total that ScoreOf divides by
        // 100.
        return new[]
        {
            new ScoreFactor("Description coverage", descrCoverage, w.DescriptionCoverage),
            new ScoreFactor("No many-to-many relationships", noM2m, w.NoManyToMany),
            new ScoreFactor("No bidirectional relationships", noBidi, w.NoBidirectional),
            new ScoreFactor("No bridge tables", noBridge, w.NoBridgeTables),
            new ScoreFactor("Synonym coverage", synonymCoverage, w.SynonymCoverage),
            new ScoreFactor("Date table present", datePresent, w.DateTablePresent),
            new ScoreFactor("Source schema match", sourceSchemaHealth ?? 1.0, w.SourceSchemaMatch),
        };
    }

    /// <summary>
    /// Follows the same ScoreOf path as the AI score but without a schema value, so the schema
    /// factor counts as 1 here.
    /// </summary>
    internal static double ComputeQualityScore(ModelHealthStats stats, ModelQualityWeights w) =>
        ScoreOf(QualityScoreFactors(stats, w));

    /// <summary>`sourceSchemaHealth` (0–1) adds an always-on "Source schema match" criterion
    /// — the same value the AI score gets, so the two scores share the schema component.</summary>
    internal static IReadOnlyList<ScoreFactor> QualityScoreFactors(
        ModelHealthStats stats, ModelQualityWeights w, double? sourceSchemaHealth = null)
    {
        // Fields are flattened across all tables, so each ratio below is model-wide rather than an
        // average of per-table ratios.
        var allFields = stats.Tables.SelectMany(t => t.Fields).ToList();
        var m = allFields.Where(f => f.FieldType == FieldType.Measure).ToList();
        // A model without measures scores 1; 3 described out of 4 measures gives 0.75.
        double measureDescr = m.Count == 0 ? 1 : (double)m.Count(f => f.HasDescription) / m.Count;

        var visibleNonMeasures = allFields.Where(f => !f.IsHidden && f.FieldType != FieldType.Measure).ToList();
        // A visible column counts against clarity when its name looks like a cryptic flag or the
        // stats mark it ambiguous, but only while it has no description; adding a description
        // removes the penalty.
        int ambiguousVisible = visibleNonMeasures.Count(f =>
            (LooksLikeCrypticFlag(f.FieldName) || f.HasAmbiguousName) && !f.HasDescription);
        double namingClarity = visibleNonMeasures.Count == 0
            ? 1 : Math.Max(0, 1 - (double)ambiguousVisible / visibleNonMeasures.Count);

        // Structural issues add up orphans (non-date tables with no relationships, counted only
        // when the model has more than one table) plus the bridge, measures-on-dimension and
        // grain-mismatch counts. Example: 10 tables with 1 orphan and 2 bridges give 1 − 3/10 =
        // 0.7; more issues than tables clamp to 0.
        int structuralIssues = stats.Tables.Count(t => t.RelationshipCount == 0 && !t.IsDateTable && stats.TotalTables > 1)
            + stats.BridgeTableCount
            + stats.MeasuresOnDimensionTableCount
            + stats.GrainMismatchDimensionCount;
        double structure = stats.TotalTables <= 0
            ? 1 : Math.Max(0, 1 - (double)structuralIssues / stats.TotalTables);

        // Unused inactive relationships count alongside many-to-many and bidirectional ones. For
        // example, 2 such issues among 8 relationships give 0.75, and more issues than
        // relationships clamp to 0.
        int relIssues = stats.ManyToManyRelationships + stats.BidirectionalRelationships + stats.UnusedInactiveRelationships;
        double relHygiene = stats.TotalRelationships <= 0
            ? 1 : Math.Max(0, 1 - (double)relIssues / stats.TotalRelationships);

        // No date table scores 0 and exactly one scores 1. With several, the score is the share
        // documented with ontology relationships, so 2 of 3 gives about 0.67.
        double dateScore = stats.DateTableCount == 0 ? 0
            : stats.DateTableCount == 1 ? 1
            : (double)stats.DateDimensions.Count(d => d.HasOntologyRelationships) / stats.DateTableCount;

        // Share of measures that have a format string; it is 1 when there are no measures.
        double formatString = Ratio(stats.MeasuresWithFormatString, stats.TotalMeasures);
        // Display folders are judged only from 10 measures up, the same threshold MNT005 uses;
        // below that this factor scores 1.
        double folderCoverage = stats.TotalMeasures < 10
            ? 1 : Ratio(stats.MeasuresInDisplayFolders, stats.TotalMeasures);

        return new[]
        {
            new ScoreFactor("Measure descriptions", measureDescr, w.MeasureDescriptions),
            new ScoreFactor("Naming clarity", namingClarity, w.NamingClarity),
            new ScoreFactor("Structure", structure, w.StructureCleanliness),
            new ScoreFactor("Relationships", relHygiene, w.RelationshipHygiene),
            new ScoreFactor("Date table", dateScore, w.DateTable),
            new ScoreFactor("Format strings", formatString, w.FormatStringCoverage),
            new ScoreFactor("Display folders", folderCoverage, w.DisplayFolderCoverage),
            new ScoreFactor("Source schema match", sourceSchemaHealth ?? 1.0, w.SourceSchemaMatch),
        };
    }

    // ---------- Source schema match ----------

    /// <summary>
    /// 0..1 schema-health, shared by the whole-model and per-table AI scores; same formula at
    /// every scope: (tables checked − tables with a schema error) / tables checked. Under-
    /// reporting tables (source has more columns than the model imports) are informational and
    /// don't count against the score.
    /// </summary>
    public static double SourceSchemaHealth(PublishValidationResult validation)
    {
        // Nothing checked means nothing failed, so health is 1 and there is no division by zero.
        if (validation.TablesChecked <= 0) return 1;
        // Only Error issues count, and each table counts once however many errors it has; table
        // names are compared case-insensitively. Example: 10 tables checked with errors on
        // 'Sales', 'sales' and 'Orders' gives 1 − 2/10 = 0.8.
        var errorTables = validation.Issues
            .Where(i => i.Severity == SchemaIssueSeverity.Error)
            .Select(i => i.TableName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // The clamp keeps the result at 0 even if more distinct error tables are reported than
        // tables were checked.
        return Math.Clamp(1.0 - (double)errorTables / validation.TablesChecked, 0, 1);
    }

    /// <summary>
    /// Applicable AI-score factors for one table at table scope: the same formulas the
    /// whole-model score uses (ComputeScore's), restricted to what's knowable here — description
    /// coverage; many-to-many/bidirectional relationship hygiene and bridge-table status, each
    /// from this table's relationships (in a one-table model every relationship is vacuously
    /// clean, so those factors vanish).
    /// </summary>
    public static IReadOnlyList<ScoreFactor> TableAiFactors(
        ModelHealthStats stats, TableStats t, AiReadinessWeights w)
    {
        // Each factor is added only when it can be measured for this table. ComputeTableScore then
        // renormalizes over the weights that are present instead of the full 100.
        var factors = new List<ScoreFactor>();
        if (t.VisibleFieldCount > 0)
            factors.Add(new ScoreFactor("Description coverage",
                (double)t.FieldsWithDescription / t.VisibleFieldCount,
                w.DescriptionCoverage));

        // Relationships that touch this table on either end, matched case-insensitively by table
        // name.
        var rels = stats.Relationships
            .Where(r => r.FromTable.Equals(t.TableName, StringComparison.OrdinalIgnoreCase)
                     || r.ToTable.Equals(t.TableName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (rels.Count > 0)
        {
            // Each share is taken over this table's relationships only; 1 bidirectional out of 3
            // gives about 0.67.
            factors.Add(new ScoreFactor("No many-to-many relationships",
                1.0 - (double)rels.Count(r => r.IsManyToMany) / rels.Count,
                w.NoManyToMany));
            factors.Add(new ScoreFactor("No bidirectional relationships",
                1.0 - (double)rels.Count(r => r.IsBidirectional) / rels.Count,
                w.NoBidirectional));
            // Bridge status is all-or-nothing: 0 when the table appears in the stats bridge list,
            // otherwise 1. It is scored only when the table has relationships.
            factors.Add(new ScoreFactor("Not a bridge table",
                stats.BridgeTables.Contains(t.TableName, StringComparer.OrdinalIgnoreCase) ? 0 : 1,
                w.NoBridgeTables));
        }
        return factors;
    }

    /// <summary>Table-scope AI score from the same ratios as the whole-model score
    /// (description coverage, relationship-type hygiene, bridge-status — see ComputeScore),
    /// computed from this table's relationships. Null when no factor applies — rendered as N/A.</summary>
    public static double? ComputeTableScore(
        ModelHealthStats stats, TableStats t, AiReadinessWeights w)
    {
        // Divides by the summed weights of the factors that apply, not by 100. For example,
        // factors weighted 20 and 10 carrying 15 and 10 points give 25/30 ≈ 0.83.
        var f = TableAiFactors(stats, t, w);
        int total = f.Sum(x => x.WeightPercent);
        // With no applicable factor the total is zero and the result is null, never 0 or 1.
        return total > 0
            ? Math.Clamp(f.Sum(x => x.Points) / total, 0, 1)
            : (double?)null;
    }

    /// <summary>
    /// Applicable quality-score factors for one table: description coverage, format-string
    /// coverage, and (in a multi-measure model) display-folder coverage for this table's
    /// measures, plus naming clarity across its fields. Engine 2 with the Model Health
    /// formulas — the same ones ComputeQualityScore uses.
    /// </summary>
    public static IReadOnlyList<ScoreFactor> TableQualityFactors(
        TableStats t, ModelQualityWeights w, int totalModelMeasures)
    {
        var factors = new List<ScoreFactor>();
        // Measure factors are skipped for a table without measures rather than scored as 1, so
        // they cannot inflate its score.
        var measures = t.Fields.Where(f => f.FieldType == FieldType.Measure).ToList();
        if (measures.Count > 0)
        {
            factors.Add(new ScoreFactor("Measure descriptions",
                (double)measures.Count(f => f.HasDescription) / measures.Count, w.MeasureDescriptions));
            factors.Add(new ScoreFactor("Format strings",
                (double)measures.Count(f => f.HasFormatString) / measures.Count, w.FormatStringCoverage));
            // The 10-measure threshold uses the model-wide measure count, so a table with two
            // measures in a large model is still judged on folders.
            if (totalModelMeasures >= 10)
                factors.Add(new ScoreFactor("Display folders",
                    (double)measures.Count(f => f.DisplayFolder != null) / measures.Count,
                    w.DisplayFolderCoverage));
        }
        // Applies the same clarity rule as the whole-model score, restricted to this table's
        // visible non-measure fields.
        var visible = t.Fields.Where(f => !f.IsHidden && f.FieldType != FieldType.Measure).ToList();
        if (visible.Count > 0)
        {
            int ambiguous = visible.Count(f =>
                (LooksLikeCrypticFlag(f.FieldName) || f.HasAmbiguousName) && !f.HasDescription);
            factors.Add(new ScoreFactor("Naming clarity",
                Math.Max(0, 1.0 - (double)ambiguous / visible.Count), w.NamingClarity));
        }
        return factors;
    }

    /// <summary>Table-scope quality score; null when no factor applies — the badge
    /// renders "N/A" (honest: a tableless info/summary table isn't "perfect").</summary>
    public static double? ComputeTableQualityScore(
        TableStats t, ModelQualityWeights w, int totalModelMeasures)
    {
        // Uses the same renormalization as ComputeTableScore: points divided by the weights of the
        // factors present.
        var f = TableQualityFactors(t, w, totalModelMeasures);
        int total = f.Sum(x => x.WeightPercent);
        return total > 0
            ? Math.Clamp(f.Sum(x => x.Points) / total, 0, 1)
            : (double?)null;
    }

    /// <summary>
    /// Lower bounds are inclusive: 0.9 is AiReady, 0.899 and 0.7 are MostlyReady, 0.5 is NeedsWork,
    /// and anything below 0.5 is NotReady. The same tiers label the quality score.
    /// </summary>
    public static AiReadinessTier TierFor(double score) =>
        score >= 0.9 ? AiReadinessTier.AiReady
        : score >= 0.7 ? AiReadinessTier.MostlyReady
        : score >= 0.5 ? AiReadinessTier.NeedsWork
        : AiReadinessTier.NotReady;

    /// <summary>
    /// Maps validation Error issues into BPA findings (advisory, not auto-fixable).
    /// Under-reporting issues are model-trimming deliberate → skipped entirely.
    /// </summary>
    public static IReadOnlyList<BpaFinding> MapSourceSchemaFindings(
        PublishValidationResult validation, out int infraSkipped)
    {
        // Only Error issues become findings; every other issue is counted into infraSkipped so the
        // caller can report how many were left out.
        var errors = validation.Issues.Where(i => i.Severity == SchemaIssueSeverity.Error).ToList();
        infraSkipped = validation.Issues.Count - errors.Count;
        // Produces one finding per Error issue, so a table with two errors yields two findings.
        // The object path is the bare table name, not the Tables/<name> form the rule passes use,
        // and the findings are marked ManualRequired.
        return errors.Select(i => new BpaFinding(
            "SOURCE_SCHEMA_MISMATCH", BpaCategory.ErrorPrevention, BpaSeverity.Error,
            "Source schema mismatch", i.Detail,
            "Table", i.TableName,
            "The model no longer matches the data source — processing will fail on the server until " +
            "the source is fixed or the model is updated to match.",
            BpaFixType.ManualRequired, false)).ToList();
    }

    // ---------- Catalog helper ----------

    public static readonly IReadOnlyList<(string Id, string Name, BpaCategory Category)> RuleCatalog = new[]
    {
        ("PERF001", "Unnecessary columns imported", BpaCategory.Performance),
        ("PERF002", "Key or join column not hidden", BpaCategory.Performance),
        ("PERF003", "Bidirectional relationship", BpaCategory.Performance),
        ("PERF004", "Many-to-many relationship", BpaCategory.Performance),
        ("PERF005", "No partitions defined", BpaCategory.Performance),
        ("DAX001", "Measure uses IFERROR", BpaCategory.DaxExpressions),
        ("DAX002", "Measure uses deprecated pattern", BpaCategory.DaxExpressions),
        ("DAX003", "Measure expression is empty", BpaCategory.DaxExpressions),
        ("DAX005", "Measure references itself recursively", BpaCategory.DaxExpressions),
        ("ERR001", "No date table defined", BpaCategory.ErrorPrevention),
        ("ERR002", "Date table not marked", BpaCategory.ErrorPrevention),
        ("ERR004", "Orphaned table", BpaCategory.ErrorPrevention),
        ("ERR005", "Duplicate measure names across tables", BpaCategory.ErrorPrevention),
        ("ERR006", "Sort-by column not valid", BpaCategory.ErrorPrevention),
        ("ERR007", "Column, measure, or hierarchy names collide on a table", BpaCategory.ErrorPrevention),
        ("SOURCE_SCHEMA_MISMATCH", "Source schema mismatch", BpaCategory.ErrorPrevention),
        ("MNT001", "Missing measure description", BpaCategory.Maintenance),
        ("MNT002", "Missing table description", BpaCategory.Maintenance),
        ("MNT003", "Missing visible column description", BpaCategory.Maintenance),
        ("MNT004", "No measures in model", BpaCategory.Maintenance),
        ("MNT005", "Measure not in display folder", BpaCategory.Maintenance),
        ("MNT006", "No synonyms defined", BpaCategory.Maintenance),
        ("MNT007", "Ambiguous field name", BpaCategory.Maintenance),
        ("MNT008", "Unreferenced hidden measure", BpaCategory.Maintenance),
        ("FMT001", "Measure has no format string", BpaCategory.Formatting),
        ("FMT002", "Numeric column has default summarization", BpaCategory.Formatting),
        ("FMT003", "Inconsistent naming convention", BpaCategory.Formatting),
        ("FMT004", "Name contains problematic characters", BpaCategory.Formatting),
        ("FMT005", "Measure name starts with number", BpaCategory.Formatting),
        ("FMT006", "Visible column name starts with underscore", BpaCategory.Formatting),
        ("FMT007", "Visible column name uses underscores", BpaCategory.Formatting),
        ("STR001", "Bridge table pattern", BpaCategory.ModelStructure),
        ("STR002", "Measure on dimension table", BpaCategory.ModelStructure),
        ("STR003", "Fact table grain mismatch", BpaCategory.ModelStructure),
        ("STR004", "Unused inactive relationship", BpaCategory.ModelStructure),
        ("STR005", "Ambiguous column name", BpaCategory.ModelStructure),
        ("STR006", "Hidden column used in filter condition", BpaCategory.ModelStructure),
        ("AIR001", "Multiple date tables undocumented in ontology", BpaCategory.AiReadiness),
        ("AIR002", "Complex measure with no description", BpaCategory.AiReadiness),
        ("AIR003", "Date table with no USERELATIONSHIP references", BpaCategory.AiReadiness),
    };

    // ---------- Stats rules ----------

    private static void RunStatsRules(ModelHealthStats s, List<BpaFinding> findings, int grainThresholdPercent)
    {
        // Local helper so each rule reads as a single call. The final false is the flag that
        // ParseAiFindings sets to true for AI-produced findings.
        void add(string id, BpaCategory cat, BpaSeverity sev, string name, string detail,
                 string objectType, string objectPath, string? recommendation = null, BpaFixType fix = BpaFixType.None)
            => findings.Add(new BpaFinding(id, cat, sev, name, detail, objectType, objectPath, recommendation, fix, false));

        // Relationship rules from the stats list (path format: Relationships/{From}[col] -> {To}[col])
        foreach (var r in s.Relationships)
        {
            // FixDeleteRelationship rebuilds and compares against this exact path format, so
            // changing it here stops STR004's auto-fix from finding the relationship.
            string path = $"Relationships/{r.FromTable}[{r.FromColumn}] -> {r.ToTable}[{r.ToColumn}]";
            // The three checks are independent, so one relationship can yield PERF003, PERF004 and
            // STR004 together.
            if (r.IsBidirectional)
                add("PERF003", BpaCategory.Performance, BpaSeverity.Warning, "Bidirectional relationship",
                    $"{r.FromTable} ↔ {r.ToTable} filters in both directions.", "Relationship", path,
                    recommendation: "Prefer single-direction filtering; use CROSSFILTER in specific measures instead.");
            if (r.IsManyToMany)
                add("PERF004", BpaCategory.Performance, BpaSeverity.Warning, "Many-to-many relationship",
                    $"{r.FromTable} and {r.ToTable} are joined many-to-many.", "Relationship", path,
                    recommendation: "Consider a bridge table with single-direction one-to-many relationships.");
            // STR004 is the only relationship rule marked AutoFixable; AutoFixAsync deletes the
            // relationship named by its path.
            if (r.IsUnusedInactive)
                add("STR004", BpaCategory.ModelStructure, BpaSeverity.Warning, "Unused inactive relationship",
                    $"Inactive relationship {r.FromTable}[{r.FromColumn}] → {r.ToTable}[{r.ToColumn}] is never activated by USERELATIONSHIP.",
                    "Relationship", path, recommendation: "Delete it, or add measures that activate it.",
                    fix: BpaFixType.AutoFixable);
        }

        // Reported once for the model, at the path "Model".
        if (s.DateTableCount == 0)
            add("ERR001", BpaCategory.ErrorPrevention, BpaSeverity.Error, "No date table defined",
                "The model has no table marked as a date table.", "Model", "Model",
                recommendation: "Mark your calendar table as a date table so time intelligence works predictably.");

        // Name test for unmarked date tables: the name contains "Date" or "Calendar" anywhere, or
        // is exactly "Time", case-insensitively. "Order Dates" fires and "TimeZone" does not;
        // tables already marked are skipped.
        foreach (var t in s.Tables.Where(t => !t.IsDateTable && (t.TableName.Contains("Date", StringComparison.OrdinalIgnoreCase)
             || t.TableName.Contains("Calendar", StringComparison.OrdinalIgnoreCase)
             || t.TableName.Equals("Time", StringComparison.OrdinalIgnoreCase))))
            add("ERR002", BpaCategory.ErrorPrevention, BpaSeverity.Error, "Date table not marked",
                $"'{t.TableName}' looks like a date table but isn't marked as one — time intelligence against it will silently misbehave.",
                "Table", $"Tables/{t.TableName}", recommendation: "Mark it as a date table (table properties).");

        // Duplicate measure names across tables
        foreach (var dup in s.Tables.SelectMany(t => t.Fields.Where(f => f.FieldType == FieldType.Measure)
                                     .Select(f => (Table: t.TableName, Measure: f.FieldName)))
                                 .GroupBy(x => x.Measure, StringComparer.OrdinalIgnoreCase)
                                 .Where(g => g.Count() > 1))
        {
            // Names are grouped case-insensitively, so "Sales" and "sales" collide, and two
            // measures with the same name on one table also count. There is one finding per name,
            // pointed at the table of its first occurrence.
            add("ERR005", BpaCategory.ErrorPrevention, BpaSeverity.Warning, "Duplicate measure names across tables",
                $"Measure '{dup.Key}' is defined on: {string.Join(", ", dup.Select(x => x.Table))}.",
                "Measure", $"Tables/{dup.First().Table}/Measures/{dup.Key}",
                recommendation: "Measure names must be unique across the whole model.");
        }

        if (s.TotalMeasures == 0)
            add("MNT004", BpaCategory.Maintenance, BpaSeverity.Warning, "No measures in model",
                "The model defines no measures — consumers will aggregate raw columns.", "Model", "Model",
                recommendation: "Add explicit measures for every number users should see.");

        // Fires only when some objects could carry synonyms and none do; partial coverage is left
        // to the score.
        if (s.TotalSynonymableObjects > 0 && s.ObjectsWithSynonyms == 0)
            add("MNT006", BpaCategory.Maintenance, BpaSeverity.Suggestion, "No synonyms defined",
                "No tables or fields carry Q&A synonyms.", "Model", "Model",
                recommendation: "Add synonyms so natural-language and AI consumers can match business terms.");

        // Uses the same cryptic-name test as the naming-clarity score but ignores the
        // HasAmbiguousName flag, so this finding covers fewer fields than the score penalizes.
        foreach (var t in s.Tables)
            foreach (var f in t.Fields.Where(f => f.FieldType != FieldType.Measure && !f.IsHidden && !f.HasDescription
                                   && LooksLikeCrypticFlag(f.FieldName)))
                add("MNT007", BpaCategory.Maintenance, BpaSeverity.Warning, "Ambiguous field name",
                    $"'{t.TableName}'[{f.FieldName}] has a cryptic flag-style name and no description.",
                    "Column", $"Tables/{t.TableName}/Columns/{f.FieldName}",
                    recommendation: "Rename it or add a description that says what the flag means.");

        // The bridge, dimension-with-measures and grain lists are precomputed in the stats; these
        // loops only format one finding per entry.
        foreach (var bt in s.BridgeTables)
            add("STR001", BpaCategory.ModelStructure, BpaSeverity.Warning, "Bridge table pattern",
                $"'{bt}' sits between a fact and other tables with no measures of its own.",
                "Table", $"Tables/{bt}",
                recommendation: "Confirm the many-to-many path through this bridge is intended and documented.");

        foreach (var mt in s.MeasuresOnDimensionTables)
            add("STR002", BpaCategory.ModelStructure, BpaSeverity.Warning, "Measure on dimension table",
                $"Dimension table '{mt}' defines measures.", "Table", $"Tables/{mt}",
                recommendation: "Move measures to the fact table (or a dedicated measure table) they describe.");

        foreach (var g in s.GrainMismatches)
        {
            // pct is the integer share of facts this dimension reaches: 1 of 3 gives 33, which
            // fires under the default threshold of 100. A dimension with no facts at all gets 100.
            int total = g.ConnectedFacts.Count + g.UnconnectedFacts.Count;
            int pct = total == 0 ? 100 : g.ConnectedFacts.Count * 100 / total;
            // The comparison is strictly below, so a dimension connected to every fact scores 100
            // and never fires under a threshold of 100 or less.
            if (pct < grainThresholdPercent)
                add("STR003", BpaCategory.ModelStructure, BpaSeverity.Warning, "Fact table grain mismatch",
                    $"'{g.DimensionTable}' connects to {string.Join(", ", g.ConnectedFacts)} but not {string.Join(", ", g.UnconnectedFacts)}.",
                    "Table", $"Tables/{g.DimensionTable}",
                    recommendation: "Confirm the missing links are intentional; unconnected facts won't filter by this dimension.");
        }

        foreach (var name in s.AmbiguousColumnNames)
        {
            // Collects the visible non-measure columns with this name across all tables, matched
            // case-insensitively.
            var cols = s.Tables.SelectMany(t => t.Fields.Where(f => !f.IsHidden && f.FieldType != FieldType.Measure
                                 && f.FieldName.Equals(name, StringComparison.OrdinalIgnoreCase))
                             .Select(f => (t.TableName, f))).ToList();
            // Requires at least three such columns, none of them described; a single description
            // anywhere suppresses the finding. For example, 'Name' on four tables with one of them
            // described is not reported.
            if (cols.Count < 3 || !cols.All(c => !c.f.HasDescription)) continue;
            add("STR005", BpaCategory.ModelStructure, BpaSeverity.Warning, "Ambiguous column name",
                $"'{name}' appears on {cols.Count} tables ({string.Join(", ", cols.Select(c => c.TableName))}) — none described.",
                "Column", $"Tables/{cols[0].TableName}/Columns/{name}",
                recommendation: "Add descriptions (or rename) so consumers can tell these apart.");
        }

        // The hidden-and-referenced test is the stats flag IsUsedInFilterCondition; this loop only
        // reports each flagged column at Info severity.
        foreach (var t in s.Tables)
            foreach (var f in t.Fields.Where(f => f.IsUsedInFilterCondition))
                add("STR006", BpaCategory.ModelStructure, BpaSeverity.Info, "Hidden column used in filter condition",
                    $"Hidden column '{t.TableName}'[{f.FieldName}] is referenced by measure expressions.",
                    "Column", $"Tables/{t.TableName}/Columns/{f.FieldName}",
                    recommendation: "Fine if intentional — just don't delete it without checking the measures.");

        // AIR001 applies only when the model has two or more date tables.
        if (s.DateTableCount > 1)
            foreach (var d in s.DateDimensions.Where(d => !d.HasOntologyRelationships))
                add("AIR001", BpaCategory.AiReadiness, BpaSeverity.Warning,
                    "Multiple date tables undocumented in ontology",
                    $"Date table '{d.TableName}' has no ontology relationships explaining its role.",
                    "Table", $"Tables/{d.TableName}",
                    recommendation: "Add an ontology relationship so AI consumers know which date this table represents.");

        // Date tables irrelevant to analysis
        foreach (var d in s.DateDimensions.Where(d => d.UseRelationshipRefs.Count == 0 && s.DateTableCount > 1))
            add("AIR003", BpaCategory.AiReadiness, BpaSeverity.Info, "Date table with no USERELATIONSHIP references",
                $"No measure activates relationships to '{d.TableName}' — it may be unused.",
                "Table", $"Tables/{d.TableName}");
    }

    // ---------- TOM rules ----------

    private static readonly char[] ProblematicNameChars = { '$', '%', '#', '@', '!', '&', '*', '+', '=', '|', '\\', '/', '^', '~', '`', '[', ']', '{', '}' };

    private static void RunTomRules(Microsoft.AnalysisServices.Tabular.Model m, List<BpaFinding> findings)
    {
        // Measure expressions only; calculated columns and calculated tables are gathered
        // separately for MNT008 below.
        var tables = m.Tables.ToList();
        // Only single-column relationships are seen by PERF001, PERF002 and ERR004; other
        // relationship kinds count as absent for those rules.
        var rels = m.Relationships.OfType<SingleColumnRelationship>().ToList();
        // Every non-empty measure expression, for the column-reference scan of PERF001.
        var allExpressions = tables
            .SelectMany(t => t.Measures)
            .Where(me => !string.IsNullOrEmpty(me.Expression))
            .Select(me => me.Expression!)
            .ToList();

        void add(string id, BpaCategory cat, BpaSeverity sev, string name, string detail,
                 string objectType, string objectPath, string? recommendation = null, BpaFixType fix = BpaFixType.None)
            => findings.Add(new BpaFinding(id, cat, sev, name, detail, objectType, objectPath, recommendation, fix, false));

        // Every DAX expression in the model — measures, calculated columns, and calculated-table
        // partition sources — for the hidden-measure reference scan (MNT008).
        var tableHasCalcExpressions = new List<(Microsoft.AnalysisServices.Tabular.Measure? Owner, string Expr)>();
        // Each entry keeps its owning measure, or null for calculated columns and calculated-table
        // partitions. MNT008 uses the owner to ignore a measure's own expression when it looks for
        // references to that measure.
        foreach (var t in tables)
        {
            foreach (Measure me in t.Measures)
                if (!string.IsNullOrEmpty(me.Expression))
                    tableHasCalcExpressions.Add((me, me.Expression!));
            // Only calculated columns with a non-empty expression are collected.
            foreach (CalculatedColumn cc in t.Columns.OfType<CalculatedColumn>().Where(cc => !string.IsNullOrEmpty(cc.Expression)))
                tableHasCalcExpressions.Add((null, cc.Expression!));
            // Calculated tables are found through their partition's source expression.
            foreach (Partition p in t.Partitions)
                if (p.Source is CalculatedPartitionSource cps && !string.IsNullOrEmpty(cps.Expression))
                    tableHasCalcExpressions.Add((null, cps.Expression!));
        }

        // Per-table pass: name collisions, partitions and table description first, then each
        // column, then each measure.
        foreach (var t in tables)
        {
            // Tables/<table>, extended below with /Columns/<name> or /Measures/<name>;
            // SplitColumnPath relies on this shape.
            string objP = "Tables/" + t.Name;

            // ERR007 — the engine's own object namespaces collide on a table: columns,
            // measures, and hierarchies must be unique across a table. The refresh log
            // saw these only as a publish rejection ("create failed for table because
            // a column/hierarchy/partition with the same Name property already exists").
            var memberCollisions = t.Columns.Where(c => c.Type != ColumnType.RowNumber)
                .Select(c => (c.Name, Kind: "column"))
                .Concat(t.Measures.Select(me => (me.Name, Kind: "measure")))
                .Concat(t.Hierarchies.Select(h => (h.Name, Kind: "hierarchy")))
                .GroupBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1);
            // Names are grouped case-insensitively across columns (row-number column excluded),
            // measures and hierarchies. A column and a measure both called 'Amount' produce "has a
            // column and a measure named 'Amount'".
            foreach (var dup in memberCollisions)
                add("ERR007", BpaCategory.ErrorPrevention, BpaSeverity.Error,
                    "Column, measure, or hierarchy names collide on a table",
                    $"'{t.Name}' has a {string.Join(" and a ", dup.Select(o => o.Kind))} named '{dup.Key}' — " +
                        "the engine rejects this at publish.",
                    "Table", objP,
                    recommendation: "Rename one of the colliding objects; names must be unique across " +
                        "a table's columns, measures, and hierarchies.");

            // Reported at Error severity with no recommendation text.
            if (t.Partitions.Count == 0)
                add("PERF005", BpaCategory.Performance, BpaSeverity.Error, "No partitions defined",
                    $"Table '{t.Name}' has no partitions and cannot hold data.", "Table", objP);
            // Hidden tables are exempt from the table-description rule.
            if (!t.IsHidden && string.IsNullOrWhiteSpace(t.Description))
                add("MNT002", BpaCategory.Maintenance, BpaSeverity.Suggestion, "Missing table description",
                    $"Table '{t.Name}' has no description.", "Table", objP,
                    recommendation: "Describe what one row of this table represents.");

            // The engine's row-number column is skipped by every column rule.
            foreach (Column c in t.Columns.Where(c => c.Type != ColumnType.RowNumber))
            {
                string? cObj = "Tables/" + t.Name + "/Columns/" + c.Name;

                // PERF001 — Hidden column referenced by nothing at all: no relationship,
                // no measure, no sort-by. Description isn't consulted.
                if (c.IsHidden && !rels.Any(r => r.FromColumn == c || r.ToColumn == c)
                  && !allExpressions.Any(e => ModelHealthService.ContainsColumnRef(e, t.Name, c.Name))
                  && !t.Columns.Any(o => o.SortByColumn == c))
                    add("PERF001", BpaCategory.Performance, BpaSeverity.Suggestion, "Unnecessary columns imported",
                        $"Hidden column '{t.Name}'[{c.Name}] is not used by any measure, relationship, or sort.", "Column", cObj,
                        recommendation: "Remove it from the model to reduce size and refresh time.");

                // PERF002 — key/join columns should be hidden
                bool isKey = c.IsKey || c.IsUnique;
                // isOneSide only shapes the message wording; whether the finding fires depends on
                // isKey or isJoin.
                bool isOneSide = rels.Any(r => r.ToColumn == c && r.ToCardinality == RelationshipEndCardinality.One
                                          || r.FromColumn == c && r.FromCardinality == RelationshipEndCardinality.One);
                bool isJoin = rels.Any(r => r.FromColumn == c || r.ToColumn == c);
                // Visible columns fire when they are keys (IsKey or IsUnique) or take part in any
                // single-column relationship. A visible join column that is neither a key nor on a
                // one side is worded as a foreign-key column.
                if (!c.IsHidden && (isKey || isJoin))
                    add("PERF002", BpaCategory.Performance, BpaSeverity.Suggestion, "Key or join column not hidden",
                        $"'{t.Name}'[{c.Name}] is {(isKey || isOneSide ? "the table's key column" : "a join (foreign-key) column")} and " +
                        "is visible to consumers.",
                        "Column", cObj,
                        recommendation: "Hide key/join columns — they add noise and bloat Q&A/AI vocabularies. Best practice: mark the table's identifier with Is Key in column properties.");

                // ERR006 — invalid sort-by
                if (c.SortByColumn != null && !t.Columns.Contains(c.SortByColumn))
                    add("ERR006", BpaCategory.ErrorPrevention, BpaSeverity.Warning, "Sort-by column not valid",
                        $"'{t.Name}'[{c.Name}] sorts by a column that no longer exists in the table.", "Column", cObj);

                // MNT003 — missing description on visible columns
                if (!c.IsHidden && string.IsNullOrWhiteSpace(c.Description))
                    add("MNT003", BpaCategory.Maintenance, BpaSeverity.Suggestion, "Missing visible column description",
                        $"'{t.Name}'[{c.Name}] has no description.", "Column", cObj);

                // FMT002 — default summarization on numeric columns
                if (!c.IsHidden && c.SummarizeBy == AggregateFunction.Default && IsNumeric(c.DataType)
                    && c.Type != ColumnType.RowNumber)
                    add("FMT002", BpaCategory.Formatting, BpaSeverity.Warning, "Numeric column has default summarization",
                        $"'{t.Name}'[{c.Name}] will implicitly aggregate — explicit is safer.", "Column", cObj,
                        recommendation: "Set an explicit Summarize By and add an explicit measure.",
                        fix: BpaFixType.AutoFixable);

                // FMT004 — problematic characters
                if (HasProblematicCharacters(c.Name))
                    add("FMT004", BpaCategory.Formatting, BpaSeverity.Warning, "Name contains problematic characters",
                        $"Column name '{c.Name}' contains characters that break DAX references or XMLA queries ($ % # @ ! & * + = | \\ / ^ ~ ` [ ] {{ }}).",
                        "Column", cObj);

                // FMT006/FMT007 — visible columns should be friendly display names: underscores
                // force consumers to rename everything downstream. A leading underscore is the
                // pattern teams use for hidden technical columns, so exposing one visibly is a
                // stronger signal than a general underscore.
                if (!c.IsHidden && c.Name.StartsWith('_'))
                    add("FMT006", BpaCategory.Formatting, BpaSeverity.Warning, "Visible column name starts with underscore",
                        $"'{t.Name}'[{c.Name}] is visible but its name starts with '_', the usual marker for a hidden helper column.",
                        "Column", cObj,
                        recommendation: "Hide it if it's a technical helper, or give it a friendly display name.");
                else if (!c.IsHidden && c.Name.Contains('_'))
                    add("FMT007", BpaCategory.Formatting, BpaSeverity.Suggestion, "Visible column name uses underscores",
                        $"'{t.Name}'[{c.Name}] uses underscores; consider a friendly display name (spaces, Title Case) for report users.",
                        "Column", cObj,
                        recommendation: "Rename to a friendly display name, unless the underscore is required by an external mapping.");
            }

            // Rules run per measure. The empty-expression branch skips every expression-based
            // check, while the description, folder, hidden-reference and name checks run either
            // way.
            foreach (Measure me in t.Measures)
            {
                string? meObj = "Tables/" + t.Name + "/Measures/" + me.Name;
                // A null expression is treated as empty, so the checks below never receive null.
                string expr = me.Expression ?? "";

                // IsNullOrWhiteSpace is used here, so an expression made only of spaces also
                // counts as empty.
                if (string.IsNullOrWhiteSpace(expr))
                    add("DAX003", BpaCategory.DaxExpressions, BpaSeverity.Error, "Measure expression is empty",
                        $"Measure '{me.Name}' has no expression.", "Measure", meObj,
                        recommendation: "Write the expression or delete the measure.", fix: BpaFixType.ManualRequired);
                else
                {
                    // Matching is a plain case-insensitive substring search for the function name
                    // followed by an opening parenthesis.
                    if (expr.Contains("IFERROR(", StringComparison.OrdinalIgnoreCase))
                        add("DAX001", BpaCategory.DaxExpressions, BpaSeverity.Info, "Measure uses IFERROR",
                            $"Measure '{me.Name}' wraps logic in IFERROR, which can hide real errors and slow evaluation.",
                            "Measure", meObj, recommendation: "Prefer DIVIDE or explicit error handling.");

                    // Both tokens include the parenthesis, so "CONTAINSROW(" does not match the
                    // "CONTAINS(" token.
                    if (expr.Contains("EARLIER(", StringComparison.OrdinalIgnoreCase)
                        || expr.Contains("CONTAINS(", StringComparison.OrdinalIgnoreCase))
                        add("DAX002", BpaCategory.DaxExpressions, BpaSeverity.Warning, "Measure uses deprecated pattern",
                            $"Measure '{me.Name}' uses a legacy pattern (EARLIER/CONTAINS).", "Measure", meObj,
                            recommendation: "Prefer VAR (over EARLIER) and IN / CONTAINSROW (over CONTAINS).");

                    // Looks for the measure's own name in brackets; for example, measure Margin
                    // fires when its expression contains "[Margin]".
                    if (expr.Contains($"[{me.Name}]", StringComparison.OrdinalIgnoreCase))
                        add("DAX005", BpaCategory.DaxExpressions, BpaSeverity.Error, "Measure references itself recursively",
                            $"Measure '{me.Name}' refers to itself in its own expression.", "Measure", meObj);

                    // Fires only when the format helper yields no TOM format string and the
                    // expression calls one of the aggregate functions listed in LooksNumeric.
                    if (FormatStringHelper.ToTomFormatString(me.FormatString) == null && LooksNumeric(expr))
                        add("FMT001", BpaCategory.Formatting, BpaSeverity.Warning, "Measure has no format string",
                            $"Measure '{me.Name}' produces a number but has no format string.", "Measure", meObj,
                            recommendation: "Pick a format so every consumer renders it the same way.",
                            fix: BpaFixType.ManualRequired);

                    // AIR002 — complex expression without description
                    if (string.IsNullOrWhiteSpace(me.Description) && IsComplexExpression(expr))
                        add("AIR002", BpaCategory.AiReadiness, BpaSeverity.Warning, "Complex measure with no description",
                            $"Measure '{me.Name}' has non-trivial logic and no description.", "Measure", meObj,
                            recommendation: "Describe the business meaning — AI and humans both need it.");
                }

                // MNT001 and AIR002 can both fire for one undescribed measure; AIR002 is added
                // only when the expression is complex.
                if (string.IsNullOrWhiteSpace(me.Description))
                    add("MNT001", BpaCategory.Maintenance, BpaSeverity.Suggestion, "Missing measure description",
                        $"Measure '{me.Name}' has no description.", "Measure", meObj);

                // The threshold counts measures across all tables. In a model with 12 measures,
                // every measure without a display folder is reported.
                if (tables.Sum(x => x.Measures.Count) >= 10 && string.IsNullOrWhiteSpace(me.DisplayFolder))
                    add("MNT005", BpaCategory.Maintenance, BpaSeverity.Suggestion, "Measure not in display folder",
                        $"Measure '{me.Name}' is unfoldered in a model with {tables.Sum(x => x.Measures.Count)} measures.",
                        "Measure", meObj, fix: BpaFixType.ManualRequired);

                // A hidden measure counts as referenced when any other collected expression
                // contains "[Name]". The ReferenceEquals test excludes the measure's own entry, so
                // a self-reference does not count as a use.
                if (me.IsHidden && !tableHasCalcExpressions.Any(rc => !ReferenceEquals(rc.Owner, me) && rc.Expr.Contains($"[{me.Name}]", StringComparison.OrdinalIgnoreCase)))
                    add("MNT008", BpaCategory.Maintenance, BpaSeverity.Suggestion, "Unreferenced hidden measure",
                        $"'{me.Name}' is hidden and not referenced by any other measure, calculated column, or calculated table.", "Measure", meObj,
                        recommendation: "If it is no longer needed, consider removing it.");

                // Measure names get the same character test as column names.
                if (HasProblematicCharacters(me.Name))
                    add("FMT004", BpaCategory.Formatting, BpaSeverity.Warning, "Name contains problematic characters",
                        $"Measure name '{me.Name}' contains characters that break DAX references or XMLA queries ($ % # @ ! & * + = | \\ / ^ ~ ` [ ] {{ }}).",
                        "Measure", meObj);
                // The length guard keeps an empty name from being indexed.
                if (me.Name.Length > 0 && char.IsDigit(me.Name[0]))
                    add("FMT005", BpaCategory.Formatting, BpaSeverity.Error, "Measure name starts with number",
                        $"Measure name '{me.Name}' starts with a digit, which breaks some clients.", "Measure", meObj);
            }
        }

        // ERR004 — orphaned tables (no relationships at all)
        foreach (var t in tables)
        {
            // Compares TOM table objects by reference, over single-column relationships only.
            bool hasRel = rels.Any(r => r.FromTable == t || r.ToTable == t);
            bool hasCalc = t.Partitions.Any(p => p.Source is CalculatedPartitionSource);
            // Calculated tables, date tables and single-table models are exempt.
            if (!hasRel && !hasCalc && !ModelHealthService.IsDateTable(t) && tables.Count > 1)
                add("ERR004", BpaCategory.ErrorPrevention, BpaSeverity.Error, "Orphaned table",
                    $"Table '{t.Name}' has no relationships to any other table — it won't filter or be filtered by anything.",
                    "Table", "Tables/" + t.Name, recommendation: "Relate it, hide it, or remove it.");
        }

        // FMT003 — naming convention consistency
        var allMeasureNames = tables.SelectMany(t => t.Measures).Select(me => me.Name).ToList();
        // A mix of styles needs at least two measure names.
        if (allMeasureNames.Count >= 2)
        {
            // A name containing both a space and an underscore counts toward both styles. Example:
            // "Total Sales", "net_margin" and "Revenue" give 1, 1 and 1 and fire; "Total Sales"
            // with "Revenue" alone never fires because no name has an underscore.
            int spaces = allMeasureNames.Count(n => n.Contains(' '));
            int underscores = allMeasureNames.Count(n => n.Contains('_'));
            int none = allMeasureNames.Count(n => !n.Contains(' ') && !n.Contains('_'));
            int styles = new[] { spaces > 0, underscores > 0, none > 0 }.Count(x => x);
            // Fires only when both spaced and underscored names exist; a mix of spaced and plain
            // names is accepted.
            if (styles > 1 && spaces > 0 && underscores > 0)
                add("FMT003", BpaCategory.Formatting, BpaSeverity.Suggestion, "Inconsistent naming convention",
                    $"Measure names mix spaces and underscores ({spaces} spaced, {underscores} underscored).", "Model", "Model",
                    recommendation: "Pick one naming convention and stick to it.");
        }
    }

    // ---------- Optional AI checks ----------

    public bool IsAiAvailable => _aiResolver?.IsConfiguredFor(AiTaskRole.AnalysisDocs) ?? false;
    /// <summary>
    /// The fallback text is used when no resolver is supplied or the resolver gives no reason.
    /// </summary>
    public string? AiUnavailableReason =>
        IsAiAvailable ? null : _aiResolver?.NotConfiguredReasonFor(AiTaskRole.AnalysisDocs) ?? "Set up an AI provider in Settings → AI.";

    /// <summary>
    /// Result of an AI review. Failed always carries an empty findings list, so callers can
    /// enumerate Findings without checking Success first.
    /// </summary>
    public record AiCheckOutcome(bool Success, IReadOnlyList<BpaFinding> Findings, string? ErrorMessage)
    {
        public static AiCheckOutcome Ok(IReadOnlyList<BpaFinding> f) => new(true, f, null);
        public static AiCheckOutcome Failed(string message) => new(false, Array.Empty<BpaFinding>(), message);
    }

    /// <summary>Runs AI-suggested checks and streams findings into `progress`.
    /// `ct` cancels the underlying request.</summary>
    public async Task<AiCheckOutcome> RunAiChecksAsync(
        ModelHealthStats stats,
        Microsoft.AnalysisServices.Tabular.Model? tomModel,
        IProgress<BpaFinding> progress,
        CancellationToken ct = default)
    {
        var client = _aiResolver?.Resolve(AiTaskRole.AnalysisDocs);
        // A missing resolver and a client that reports itself unconfigured both end here, before
        // anything is sent.
        if (client is null || !client.IsConfigured)
        {
            _debugLog.LogWarning("BPA", "AI checks requested but no AI provider is configured");
            return AiCheckOutcome.Failed("No AI provider is configured. Set one up in Settings → AI.");
        }

        try
        {
            // The schema text is the only model content sent; BuildCompactSchema reads metadata
            // and expressions, not data rows.
            string schema = BuildCompactSchema(tomModel!);
            // The review prompt asks for at most 20 findings in a fixed JSON shape;
            // ParseAiFindings applies the same cap and fields whether or not the model complies.
            string system = """
You are a Power BI semantic-model reviewer. You receive a model schema (no data). Report only issues a rule engine can't catch: unclear names needing domain knowledge, vague or useless descriptions, semantic naming inconsistencies, and DAX that is valid but semantically suspicious. Each item: {"name":string,"detail":string,"severity":"Warning"|"Suggestion"|"Info","objectType":"Table"|"Column"|"Measure","objectPath":string,"recommendation":string}. objectPath uses Tables/<table>, Tables/<table>/Columns/<col>, or Tables/<table>/Measures/<measure>. Maximum 20 findings, most important first.

CRITICAL OUTPUT RULES:
- Your ENTIRE reply must be a single JSON object of the form {"findings":[ ... ]}, starting with '{' and ending with '}'.
- Do NOT describe, summarize, or list the schema. Do NOT restate the tables or columns.
- Do NOT include any prose, explanation, headings, or markdown/code fences.
- If the model looks clean, reply with exactly: {"findings":[]}
Example of a valid reply: {"findings":[{"name":"Unclear column name","detail":"'flags' is opaque","severity":"Suggestion","objectType":"Column","objectPath":"Tables/Post/Columns/flags","recommendation":"Rename or describe it"}]}
""";
            // Only the schema text is sent as the user message, and the system prompt asks for
            // JSON only. The repair pass below reuses the same limit and feature tag.
            var result = await client.CompleteAsync(
                system, schema, maxTokens: 4000, feature: "HealthScan", cancellationToken: ct);

            // Provider errors become a failed outcome; the log uses the error message, then the
            // error code.
            if (!result.Success)
            {
                _debugLog.LogWarning("BPA", $"AI checks failed: {result.ErrorMessage ?? result.ErrorCode ?? "unknown error"}");
                return AiCheckOutcome.Failed(result.ErrorMessage ?? "The AI provider returned an error.");
            }

            string reply = result.Text;
            // A whitespace-only reply is reported as a failure, not as zero findings.
            if (string.IsNullOrWhiteSpace(reply))
                return AiCheckOutcome.Failed("The AI provider returned an empty response.");

            // ParseAiFindings returns null when no findings array can be located and an empty list
            // for a valid empty array. A clean {"findings":[]} reply therefore succeeds with no
            // findings and skips the repair pass.
            var findings = ParseAiFindings(reply);
            // Small instruct models sometimes ignore the JSON contract and either describe the
            // model (no JSON at all) or emit junk summaries that parse but carry no real
            // recommendation — both surface as "no findings" while the log shows a valid reply.
            // One repair pass converts the reply to strict JSON without adding commentary.
            if (findings is null)
            {
                _debugLog.LogWarning("BPA", "AI checks: reply wasn't findings JSON — attempting one JSON-repair pass");
                // The repair request sends the original reply, not the schema, so the second call
                // only reformats what the first reply said.
                var repair = await client.CompleteAsync(
                    RepairSystemPrompt, reply, maxTokens: 4000, feature: "HealthScan", cancellationToken: ct);
                // A failed repair request or an unparseable repair reply leaves recovered null,
                // which leads to the failure branch below.
                var recovered = repair.Success ? ParseAiFindings(repair.Text ?? "") : null;
                // Only accept a real recovery: Info findings must carry a recommendation to
                // count. An empty survivor set is a failure, not a false "no findings".
                var substantive = recovered?.Where(f =>
                    f.Severity != BpaSeverity.Info || !string.IsNullOrWhiteSpace(f.Recommendation)).ToList();
                // Info findings without a recommendation are dropped as restatements. For example,
                // a repair that yields three bare Info items leaves none, and the call fails
                // instead of reporting a clean model.
                if (substantive is { Count: > 0 })
                {
                    _debugLog.Log("BPA", $"AI checks: JSON-repair pass recovered {substantive.Count} finding(s) (from {recovered!.Count} reformatted)");
                    findings = substantive;
                }
                else
                {
                    _debugLog.LogWarning("BPA", $"AI checks: JSON-repair pass produced no real findings ({recovered?.Count ?? 0} were schema restatements)");
                    return AiCheckOutcome.Failed(
                        "The AI model described the model instead of reviewing it — an automatic reformat " +
                        "recovered only restatements, not real findings. This is common with smaller local " +
                        "(especially code-focused) models; try a more capable instruct model. " +
                        "See the raw reply in Settings → Logging → AI Activity Log.");
                }
            }

            // Findings go to progress one at a time after the whole reply is parsed, and are then
            // returned together in the outcome.
            foreach (var f in findings)
                progress?.Report(f);

            _debugLog.Log("BPA", $"AI checks returned {findings.Count} finding(s)");
            return AiCheckOutcome.Ok(findings);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming a failed outcome.
            throw; // honest cancellation — the panel resets cleanly
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its full text and returned as a failed outcome
            // that carries only the message.
            _debugLog.LogError("BPA", $"AI checks failed: {ex.Message}", ex.ToString());
            return AiCheckOutcome.Failed(ex.Message);
        }
    }

    internal static string BuildCompactSchema(Microsoft.AnalysisServices.Tabular.Model m)
    {
        // Writes one line per table, column and measure, e.g. "table Sales — Orders placed", "
        // col Amount : Decimal (hidden)", "  measure Total = SUM(Sales[Amount])". Descriptions are
        // cut at 120 characters and expressions at 200.
        var sb = new StringBuilder();
        foreach (Table t in m.Tables)
        {
            sb.Append(t.IsHidden ? "table(hidden) " : "table ").Append(t.Name);
            if (!string.IsNullOrWhiteSpace(t.Description)) sb.Append(" — ").Append(Truncate(t.Description, 120));
            sb.AppendLine();
            // Row-number columns are left out, as in the rule passes.
            foreach (Column c in t.Columns.Where(c => c.Type != ColumnType.RowNumber))
            {
                sb.Append("  col ").Append(c.Name).Append(" : ").Append(c.DataType);
                if (c.IsHidden) sb.Append(" (hidden)");
                if (!string.IsNullOrWhiteSpace(c.Description)) sb.Append(" — ").Append(Truncate(c.Description, 120));
                sb.AppendLine();
            }
            foreach (Measure me in t.Measures)
            {
                sb.Append("  measure ").Append(me.Name).Append(" = ").Append(Truncate(me.Expression ?? "", 200));
                if (!string.IsNullOrWhiteSpace(me.Description)) sb.Append(" — ").Append(Truncate(me.Description, 120));
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Extracts findings from a model reply. Tolerant by design: small instruct models often
    /// honor the JSON contract inconsistently, so this pulls the "findings" array out of
    /// embedded JSON objects, or a bare array — still requiring the same per-item shape.
    /// </summary>
    internal static IReadOnlyList<BpaFinding>? ParseAiFindings(string text)
    {
        // Null means no array was found at all, which callers treat differently from an empty
        // list.
        var arr = ExtractFindingsArray(text);
        if (arr is not { ValueKind: JsonValueKind.Array }) return null;

        var findings = new List<BpaFinding>();
        int n = 0;
        foreach (var el in arr.Value.EnumerateArray())
        {
            // Missing or null properties read as empty strings.
            string Get(string p) => el.TryGetProperty(p, out var v) ? v.GetString() ?? "" : "";
            // Severity matching is exact and case-sensitive: "Warning" and "Info" map through, and
            // anything else, including "Error" or "warning", becomes Suggestion.
            var sev = Get("severity") switch
            {
                "Warning" => BpaSeverity.Warning,
                "Info" => BpaSeverity.Info,
                _ => BpaSeverity.Suggestion
            };
            // Ids are numbered in reply order as AI-001, AI-002 and so on, so the same issue can
            // get a different id in another run.
            n++;
            // Every AI finding is filed under AiReadiness with no fix type. A blank name falls
            // back to "AI finding" and a blank recommendation to null.
            findings.Add(new BpaFinding(
                $"AI-{n:000}", BpaCategory.AiReadiness, sev,
                string.IsNullOrWhiteSpace(Get("name")) ? "AI finding" : Get("name"),
                Get("detail"), Get("objectType"), Get("objectPath"),
                string.IsNullOrWhiteSpace(Get("recommendation")) ? null : Get("recommendation"),
                BpaFixType.None, true));
            // Stops after 20 items, the limit stated in the review prompt.
            if (n >= 20) break;
        }
        return findings;
    }

    /// <summary>
    /// Locates the findings array in a free-form reply: the span from the first '{' to the
    /// last '}' parsed as an object carrying a "findings" array (survives prose preambles like
    /// "Here is my analysis:" and code fences), else the first-'['-to-last-']' span as an array.
    /// </summary>
    /// <returns>A clone (safe to use after the parse doc is disposed), or null.</returns>
    private static JsonElement? ExtractFindingsArray(string text)
    {
        // The object attempt spans the first '{' to the last '}', so prose or code fences around a
        // single object are ignored. If that span is not one valid object with a findings array,
        // the bracket span is tried next.
        int start = text.IndexOf('{');
        int end = text.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            try
            {
                // A slice that is not valid JSON throws JsonException, which is caught below so
                // the array attempt can run.
                using var doc = JsonDocument.Parse(text[start..(end + 1)]);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("findings", out var a)
                    && a.ValueKind == JsonValueKind.Array)
                    return a.Clone();
            }
            catch (JsonException) { /* braces didn't form one JSON object — try an array */ }
        }

        // Fallback for a bare array reply such as "[{...},{...}]". The first '[' to last ']' span
        // can also pick the findings array out of an object whose braces failed to parse.
        int astart = text.IndexOf('[');
        int aend = text.LastIndexOf(']');
        if (astart >= 0 && aend > astart)
        {
            try
            {
                using var doc = JsonDocument.Parse(text[astart..(aend + 1)]);
                // Clone is required because the JsonDocument is disposed when the using scope
                // ends.
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    return doc.RootElement.Clone();
            }
            catch (JsonException) { }
        }
        // Neither span produced an array.
        return null;
    }

    // ---------- Auto-fix ----------

    public Task<bool> AutoFixAsync(OpenModelState model, BpaFinding finding)
    {
        // Without a loaded TOM model nothing can change, so the call reports false.
        var m = model.TomModel?.Model;
        if (m is null) return Task.FromResult(false);

        // Only FMT002 and STR004 have handlers; any other rule id returns false without touching
        // the model.
        bool applied = finding.RuleId switch
        {
            "FMT002" => FixSummarizeBy(m, finding.ObjectPath),
            "STR004" => FixDeleteRelationship(m, finding.ObjectPath),
            _ => false
        };

        // The session is marked dirty and notified only when the model actually changed.
        if (applied)
        {
            _debugLog.Log("BPA", "Auto-fixed " + finding.RuleId + " on " + finding.ObjectPath);
            _session?.MarkDirty(model.Id);
            _session?.NotifySessionChanged();
        }
        // The work is synchronous; the Task wrapper only matches the asynchronous call shape.
        return Task.FromResult(applied);
    }

    private bool FixSummarizeBy(Microsoft.AnalysisServices.Tabular.Model m, string objectPath)
    {
        // Example: "Tables/Sales/Columns/Amount" splits into table "Sales" and column "Amount".
        var (tableName, columnName) = SplitColumnPath(objectPath);
        var col = m.Tables.Find(tableName)?.Columns.Find(columnName);
        // If the table or column no longer exists, the method returns false and leaves the model
        // untouched.
        if (col is null) return false;
        col.SummarizeBy = ConfiguredFixSummarizeBy();
        return true;
    }

    /// <summary>
    /// The Summarize By value FMT002's fix applies — the user's configured
    /// AppSettings.DefaultColumnSummarizeBy, falling back to None when that setting maps to
    /// Default (Default can't be "applied" as an explicit choice).
    /// </summary>
    internal AggregateFunction ConfiguredFixSummarizeBy()
    {
        // SummarizeByMapper turns the configured label into an AggregateFunction; with no settings
        // service the mapper receives null.
        var configured = SummarizeByMapper.FromLabel(_settings?.Settings?.DefaultColumnSummarizeBy);
        // Default is replaced with None because writing Default back would leave FMT002 firing on
        // the same column.
        return configured == AggregateFunction.Default
            ? AggregateFunction.None
            : configured;
    }

    /// <summary>
    /// The "With the fix, we'll" line shown in Model Health's pre-apply confirmation dialog.
    /// It names what the real auto-fix about to be applied actually does, specific to
    /// the ORIGINAL finding's rule (not a generic placeholder string).
    /// </summary>
    public string DescribeFix(BpaFinding finding) => finding.RuleId switch
    {
        "FMT002" => "Sets the column's Summarize By to \"" +
                    SummarizeByMapper.ToLabel(ConfiguredFixSummarizeBy()) +
                    "\" (your default from Settings).",
        "STR004" => "Deletes this inactive relationship from the model.",
        _ => "Applies the automatic fix."
    };

    private static bool FixDeleteRelationship(Microsoft.AnalysisServices.Tabular.Model m, string objectPath)
    {
        // Relationships/{from}[{col}] -> {to}[{col}]
        string body = objectPath.StartsWith("Relationships/", StringComparison.Ordinal)
            ? objectPath["Relationships/".Length..] : objectPath;
        var rel = m.Relationships.OfType<SingleColumnRelationship>().FirstOrDefault(r =>
            body == $"{r.FromTable?.Name}[{r.FromColumn?.Name}] -> {r.ToTable?.Name}[{r.ToColumn?.Name}]");
        // No match, for instance after the relationship was already removed or renamed, returns
        // false.
        if (rel is null) return false;
        m.Relationships.Remove(rel);
        return true;
    }

    // ---------- Helpers ----------

    private static (string TableName, string ColumnName) SplitColumnPath(string objectPath)
    {
        // A path with fewer than four segments yields empty names, so the caller's lookup runs on
        // empty strings instead of failing on an index.
        var parts = objectPath.Split('/');
        return parts.Length >= 4 ? (parts[1], parts[3]) : ("", "");
    }

    /// <summary>
    /// Only Int64, Double and Decimal count as numeric for FMT002; dates, booleans and strings are
    /// ignored.
    /// </summary>
    private static bool IsNumeric(DataType d) =>
        d == DataType.Int64 || d == DataType.Double || d == DataType.Decimal;

    /// <summary>
    /// Any single character from ProblematicNameChars anywhere in the name triggers FMT004.
    /// </summary>
    private static bool HasProblematicCharacters(string name) =>
        name.IndexOfAny(ProblematicNameChars) >= 0;

    /// <summary>
    /// A listed aggregate call anywhere in the text marks the measure as numeric; measures built
    /// only from other measures or from arithmetic do not match.
    /// </summary>
    private static bool LooksNumeric(string expr) =>
        new[] { "SUM(", "SUMX(", "COUNT(", "COUNTX(", "COUNTROWS(", "AVERAGE(", "AVERAGEX(", "MIN(", "MAX(", "DIVIDE(", "DISTINCTCOUNT(" }
            .Any(f => expr.Contains(f, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An expression counts as complex when it is longer than 50 characters or contains a
    /// branching, filtering or variable token. "SUM(Sales[Amount])" has 18 characters and no token,
    /// so it is simple.
    /// </summary>
    internal static bool IsComplexExpression(string expr) =>
        expr.Length > 50 || new[] { "CALCULATE(", "FILTER(", "IF(", "SWITCH(", "VAR " }
            .Any(f => expr.Contains(f, StringComparison.OrdinalIgnoreCase));

    private static bool LooksLikeCrypticFlag(string name)
    {
        // Any single-character name counts as cryptic, e.g. "X".
        if (name.Length == 1) return true;
        // Suffix tests on the lower-cased name: "ActiveFlg", "is_flag", "StatusInd" and
        // "ReturnIndicator" all match, while "Flagged" does not.
        var n = name.ToLowerInvariant();
        return n.EndsWith("flg") || n.EndsWith("_flag") || n == "flag" || n.EndsWith("ind") || n.EndsWith("indicator");
    }

    /// <summary>
    /// When cut, the result is max characters followed by an ellipsis, so max + 1 characters long.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
