/*
 * Builds a three-sheet model health workbook (Summary, Tables, Findings) from model statistics and
 * an optional analyzer report, then serializes it to XLSX or ODS bytes. Both export methods fill
 * in default weight objects when none are given and hand everything to Build, which returns the
 * unsaved spreadsheet. Each sheet follows the same order: a styled, frozen header in row 1, data
 * rows from row 2, then column fitting and an autofilter once all rows are written.
 */
using OoxSpreadsheet;
using OslSpreadsheet.Models;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services;

/// <summary>
/// Builds the Semantic Model Health Assessment via the OSL spreadsheet engine (OslSpreadsheet) —
/// pure managed, no Excel/COM. Three sheets, so the XLSX opens directly in Excel, Google Sheets,
/// and LibreOffice.
/// </summary>
public class ModelHealthXlsxService
{
    /// <summary>
    /// Null weight arguments are replaced with freshly constructed defaults, so Build never
    /// receives null weights.
    /// </summary>
    public async Task<byte[]> ExportXlsxAsync(ModelHealthStats stats, BpaReport? report, ModelQualityWeights? qualityWeights = null, AiReadinessWeights? aiWeights = null)
    {
        var book = Build(stats, report, qualityWeights ?? new ModelQualityWeights(), aiWeights ?? new AiReadinessWeights());
        return await book.GenerateXlsxFileAsync();
    }

    /// <summary>
    /// Same as the XLSX export except for the final serialization format.
    /// </summary>
    public async Task<byte[]> ExportOdsAsync(ModelHealthStats stats, BpaReport? report, ModelQualityWeights? qualityWeights = null, AiReadinessWeights? aiWeights = null)
    {
        var book = Build(stats, report, qualityWeights ?? new ModelQualityWeights(), aiWeights ?? new AiReadinessWeights());
        return await book.GenerateOdsFileAsync();
    }

    /// <summary>
    /// One style instance is assigned to the header cells of all three sheets.
    /// </summary>
    private static readonly CellStyle HeaderStyle = new() { Bold = true, FontColor = "#FFFFFF", BackgroundColor = "#2196F3" };

    private static Spreadsheet Build(ModelHealthStats stats, BpaReport? report, ModelQualityWeights qualityWeights, AiReadinessWeights aiWeights)
    {
        var book = new Spreadsheet();
        var wb = book.Workbook;

        // ---- Summary ----
        var sum = wb.AddSheet("Summary");
        WriteHeader(sum, "Item", "Value");
        // Row 1 holds the header, so Summary data starts at row 2; the local Add passes r by ref
        // to AddRow, so "Model" lands in row 2, "Source" in row 3 and so on.
        var r = 2;
        // Null values become empty strings and numbers are written via ToString, so every Summary
        // value cell is text.
        void Add(string name, object? value) => AddRow(sum, ref r, name, value?.ToString() ?? "");

        Add("Model", stats.ModelName);
        Add("Source", stats.Source);
        // The "u" specifier writes a sortable date-time pattern ending in "Z".
        Add("Computed (UTC)", stats.ComputedAt.ToString("u"));
        // Without a report, the score, factor and findings rows are skipped and only the
        // statistics rows follow.
        if (report is not null)
        {
            // Scores are fractions scaled to whole percentages, e.g. 0.873 gives "87%".
            Add("AI Readiness Score", $"{report.AiReadinessScore * 100:0}%");
            Add("AI Readiness Tier", report.Tier.ToString());
            Add("Model Quality Score", $"{report.ModelQualityScore * 100:0}%");
            Add("Model Quality Tier", report.QualityTier.ToString());
            foreach (var f in report.AiFactors)
                Add($"AI Readiness · {f.Name}", $"{f.Value * 100:0}% × {f.WeightPercent} = {f.Points:0.#} pts");
            foreach (var f in report.QualityFactors)
                Add($"Model Quality · {f.Name}", $"{f.Value * 100:0}% × {f.WeightPercent} = {f.Points:0.#} pts");
            Add("Findings", report.Findings.Count);
            Add("Included AI Checks", report.IncludedAiChecks ? "Yes" : "No");
        }
        Add("Tables", stats.TotalTables);
        Add("Columns", stats.TotalColumns);
        Add("Calculated Columns", stats.TotalCalculatedColumns);
        Add("Measures", stats.TotalMeasures);
        Add("Hierarchies", stats.TotalHierarchies);
        Add("Fields Documented", $"{stats.FieldsWithDescription} / {stats.TotalVisibleFields}");
        Add("Measures With Format String", $"{stats.MeasuresWithFormatString} / {stats.TotalMeasures}");
        Add("Objects With Synonyms", $"{stats.ObjectsWithSynonyms} / {stats.TotalSynonymableObjects}");
        Add("Relationships (active / inactive)", $"{stats.ActiveRelationships} / {stats.InactiveRelationships}");
        Add("Many-to-Many Relationships", stats.ManyToManyRelationships);
        Add("Bidirectional Relationships", stats.BidirectionalRelationships);
        Add("Unused Inactive Relationships", stats.UnusedInactiveRelationships);
        Add("Orphaned Tables", stats.OrphanedTables);
        Add("Date Tables", stats.DateTableCount);
        Add("Bridge Tables", stats.BridgeTableCount);
        Add("Measures On Dimension Tables", stats.MeasuresOnDimensionTableCount);
        Add("Grain Mismatch Dimensions", stats.GrainMismatchDimensionCount);
        // The drift row is added only when drift is flagged, so the Summary row count varies.
        if (stats.HasSchemaDrift)
            Add("Schema Drift Items", stats.DriftItems.Count);
        Finish(sum);

        // ---- Tables ----
        var tables = wb.AddSheet("Tables");
        WriteHeader(tables, "Table", "Storage Mode", "Hidden", "Date Table", "Rows", "Columns", "Calc Cols", "Measures", "Hierarchies", "Relationships", "Missing Descriptions", "Describable Fields", "AI Score %", "Quality Score %");
        var tr = 2;
        foreach (var t in stats.Tables)
        {
            // Columns are 1-based and c advances after each cell, matching the order of the header
            // labels above.
            var c = 1;
            tables.AddCell(tr, c++, t.TableName);
            tables.AddCell(tr, c++, t.StorageMode.ToString());
            tables.AddCell(tr, c++, t.IsHidden ? "Y" : "");
            tables.AddCell(tr, c++, t.IsDateTable ? "Y" : "");
            // An unknown row count leaves the cell blank instead of writing zero.
            tables.AddCell(tr, c++, t.RowCount?.ToString() ?? "");
            tables.AddCell(tr, c++, t.ColumnCount.ToString());
            tables.AddCell(tr, c++, t.CalculatedColumnCount.ToString());
            tables.AddCell(tr, c++, t.MeasureCount.ToString());
            tables.AddCell(tr, c++, t.HierarchyCount.ToString());
            tables.AddCell(tr, c++, t.RelationshipCount.ToString());
            tables.AddCell(tr, c++, t.FieldsWithoutDescription.ToString());
            tables.AddCell(tr, c++, t.VisibleFieldCount.ToString());
            // The per-table AI score takes the whole model's stats as context and can be null,
            // which leaves the cell blank.
            var ai = BestPracticeAnalyzerService.ComputeTableScore(stats, t, aiWeights);
            tables.AddCell(tr, c++, ai is { } a ? (a * 100).ToString("0") : "");
            // The quality score uses the model-wide measure total as context for this table.
            var q = BestPracticeAnalyzerService.ComputeTableQualityScore(t, qualityWeights, stats.TotalMeasures);
            tables.AddCell(tr, c, q is { } x ? (x * 100).ToString("0") : "");
            tr++;
        }
        Finish(tables);

        // ---- Findings ----
        var findings = wb.AddSheet("Findings");
        WriteHeader(findings, "Rule", "Severity", "Category", "Name", "Object", "Detail", "Recommendation", "Fix", "AI");
        var fr = 2;
        // A null report yields an empty sequence, so the Findings sheet then contains only its
        // header.
        foreach (var f in report?.Findings ?? [])
        {
            var c = 1;
            findings.AddCell(fr, c++, f.RuleId);
            findings.AddCell(fr, c++, f.Severity.ToString());
            findings.AddCell(fr, c++, f.Category.ToString());
            findings.AddCell(fr, c++, f.Name);
            findings.AddCell(fr, c++, f.ObjectPath);
            findings.AddCell(fr, c++, f.Detail);
            findings.AddCell(fr, c++, f.Recommendation ?? "");
            findings.AddCell(fr, c++, f.FixType.ToString());
            findings.AddCell(fr, c, f.IsAiGenerated ? "Y" : "");
            fr++;
        }
        Finish(findings);

        return book;
    }

    /// <summary>
    /// Writes the label in column 1 and the value in column 2, then advances the caller's row
    /// counter through the ref parameter.
    /// </summary>
    private static void AddRow(oSpreadsheet ws, ref int row, string name, string value)
    {
        ws.AddCell(row, 1, name);
        ws.AddCell(row, 2, value);
        row++;
    }

    /// <summary>
    /// Header cells go in row 1, one per label starting at column 1; freezing that row keeps it
    /// visible while scrolling.
    /// </summary>
    private static void WriteHeader(oSpreadsheet ws, params string[] headers)
    {
        for (var i = 0; i < headers.Length; i++)
            ws.AddCell(1, i + 1, headers[i]).Style = HeaderStyle;
        ws.FreezeRows = 1;
    }

    /// <summary>
    /// Run after all rows are written, so the fitted widths (kept between 10 and 70) and the filter
    /// cover the data.
    /// </summary>
    private static void Finish(oSpreadsheet ws)
    {
        ws.AutoFitColumns(minWidth: 10, maxWidth: 70);
        ws.SetAutoFilter();
    }
}
