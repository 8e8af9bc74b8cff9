/*
 * Converts an ontology document to and from a spreadsheet with Ontology, Entities, Bindings and
 * Relationships sheets, and on import also reads an older Aliases sheet. Export goes through
 * Build, which writes entity references as labels rather than ids. Import has two steps.
 * PreviewImportAsync loads the file, Parse turns each sheet into row records by header text, and
 * the method counts and warns without touching the document. ApplyImport then takes that preview
 * and upserts it into the document in place, matching entities, bindings and predicates
 * case-insensitively. It adds or overwrites values but removes no entities, bindings or
 * predicates.
 */
using System.Collections.Generic;
using System.Linq;
using OoxSpreadsheet;
using OslSpreadsheet.Models;
using AldaNo.Core.Models.Ontology;

namespace AldaNo.Core.Services;

/// <summary>
/// Excel/ODS I/O for ontology documents. Workbook sheets follow the dictionary layout, plus a Bindings sheet.
/// </summary>
public class OntologyXlsxService
{
    /// <summary>
    /// One shared style instance, applied by WriteHeader to row 1 of every exported sheet.
    /// </summary>
    private static readonly CellStyle HeaderStyle = new()
    {
        Bold = true,
        FontColor = "#FFFFFF",
        BackgroundColor = "#2196F3"
    };

    /// <summary>
    /// These names are used both when writing and when locating sheets on import. Sheet matches
    /// them ignoring case, and Parse skips any sheet it cannot find.
    /// </summary>
    private const string OntologySheet = "Ontology";
    private const string EntitiesSheet = "Entities";
    /// <summary>Legacy sheet name; still read on import so pre-merge workbooks round-trip (aliases become synonyms).</summary>
    private const string LegacyAliasesSheet = "Aliases";
    private const string BindingsSheet = "Bindings";
    private const string RelationshipsSheet = "Relationships";

    /// <summary>
    /// Exports an ontology document to a downloadable file (xlsx).
    /// </summary>
    public async System.Threading.Tasks.Task<byte[]> ExportXlsxAsync(OntologyDocument doc)
    {
        var spreadsheet = Build(doc);
        return await spreadsheet.GenerateXlsxFileAsync();
    }

    /// <summary>
    /// Exports an ontology document to ODS.
    /// </summary>
    public async System.Threading.Tasks.Task<byte[]> ExportOdsAsync(OntologyDocument doc)
    {
        var spreadsheet = Build(doc);
        return await spreadsheet.GenerateOdsFileAsync();
    }

    /// <summary>
    /// Header strings written here must match the strings Parse looks up, because import finds
    /// columns by header text, not by position.
    /// </summary>
    private static Spreadsheet Build(OntologyDocument doc)
    {
        var spreadsheet = new Spreadsheet();
        var wb = spreadsheet.Workbook;
        // GroupBy before ToDictionary keeps a duplicated id from throwing. The first entity with
        // that id supplies the label for every parent, subject and object lookup below.
        var entitiesById = doc.Entities.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());

        // ----- Ontology -----
        var ws = wb.AddSheet(OntologySheet);
        WriteHeader(ws, "Name", "Description", "Member Models");
        // The Ontology sheet has a single data row, and Parse reads only row 2.
        ws.AddCell(2, 1, doc.Label);
        ws.AddCell(2, 2, doc.Description ?? "");
        // The "; " separator round-trips because SplitList splits on ';' and trims each entry.
        ws.AddCell(2, 3, string.Join("; ", doc.MemberModels));
        Finish(ws);

        // ----- Entities -----
        ws = wb.AddSheet(EntitiesSheet);
        WriteHeader(ws, "Entity", "Parent Entity/Level", "Definition", "Synonyms", "Needs Review");
        var er = 2;
        foreach (var e in doc.Entities)
        {
            ws.AddCell(er, 1, e.Label);
            // Broader holds an id, so the parent's label is written instead. An unknown id gives
            // an empty cell, which import treats as top-level.
            ws.AddCell(er, 2, e.Broader != null && entitiesById.TryGetValue(e.Broader, out var p) ? p.Label : "");
            ws.AddCell(er, 3, e.Definition ?? "");
            ws.AddCell(er, 4, string.Join("; ", e.Synonyms));
            // Flags are written as "Y" or empty. IsYes also accepts "Yes" and "True" on the way
            // back in.
            ws.AddCell(er, 5, e.NeedsReview ? "Y" : "");
            er++;
        }
        Finish(ws);

        // ----- Bindings -----
        ws = wb.AddSheet(BindingsSheet);
        WriteHeader(ws, "Entity/Level", "Model", "Table", "Key Columns", "External", "External System", "External Locator", "Needs Review");
        // Each binding gets its own row, with the owning entity's label repeated. Entities without
        // bindings produce no row here.
        var br = 2;
        foreach (var ent in doc.Entities)
        {
            foreach (var b in ent.Bindings)
            {
                ws.AddCell(br, 1, ent.Label);
                ws.AddCell(br, 2, b.Model ?? "");
                ws.AddCell(br, 3, b.Table ?? "");
                ws.AddCell(br, 4, string.Join("; ", b.KeyColumns));
                ws.AddCell(br, 5, b.IsExternal ? "Y" : "");
                ws.AddCell(br, 6, b.ExternalSystem ?? "");
                ws.AddCell(br, 7, b.Locator ?? "");
                ws.AddCell(br, 8, b.NeedsReview ? "Y" : "");
                br++;
            }
        }
        Finish(ws);

        // ----- Relationships -----
        ws = wb.AddSheet(RelationshipsSheet);
        WriteHeader(ws, "Subject", "Verb", "Object", "Needs Review");
        var pr = 2;
        foreach (var q in doc.Predicates)
        {
            // If a subject or object id has no entity, the cell is left empty. Parse skips rows
            // with a blank subject or object, so such a predicate is dropped on re-import.
            ws.AddCell(pr, 1, entitiesById.TryGetValue(q.Subject, out var subjectEntity) ? subjectEntity.Label : "");
            ws.AddCell(pr, 2, q.Label);
            ws.AddCell(pr, 3, entitiesById.TryGetValue(q.Object, out var objectEntity) ? objectEntity.Label : "");
            ws.AddCell(pr, 4, q.NeedsReview ? "Y" : "");
            pr++;
        }
        Finish(ws);

        return spreadsheet;
    }

    /// <summary>
    /// Previews an import and computes diagnostics for the host to display.
    /// </summary>
    public async System.Threading.Tasks.Task<OntologyImportPreview> PreviewImportAsync(
        OntologyDocument doc, byte[] fileBytes, string fileExtension)
    {
        var spreadsheet = new Spreadsheet();
        OslSpreadsheet.Models.oWorkbook wb;
        // The extension is lowered before matching, so ".XLSX" is accepted. A value without the
        // leading dot, such as "xlsx", throws.
        var ext = fileExtension.ToLowerInvariant();
        wb = ext switch
        {
            ".xlsx" => await spreadsheet.ImportXlsxFileAsync(fileBytes),
            ".ods"  => await spreadsheet.ImportOdsFileAsync(fileBytes),
            _ => throw new System.ArgumentException("Unsupported file format: " + fileExtension)
        };

        var data = Parse(wb);
        var warnings = new List<string>();
        // A name counts as resolvable if it exists in the document or anywhere in the sheet, in
        // both cases ignoring case.
        var existing = new HashSet<string>(doc.Entities.Select(e => e.Label), System.StringComparer.OrdinalIgnoreCase);
        var sheetEntities = new HashSet<string>(data.Entities.Select(e => e.Name), System.StringComparer.OrdinalIgnoreCase);

        // These counts are per sheet row. With existing {"Customer"} and rows "customer" and
        // "Order", newEnt = 1 and updEnt = 1. Two rows "Order" and "order" would count as 2 new,
        // although ApplyImport creates one entity.
        var newEnt = data.Entities.Count(e => !existing.Contains(e.Name));
        var updEnt = data.Entities.Count(e => existing.Contains(e.Name));

        // Mirrors ApplyImport: a non-blank parent that Find cannot resolve leaves Broader null.
        foreach (var e in data.Entities.Where(e => !string.IsNullOrWhiteSpace(e.Parent)
                                                   && !sheetEntities.Contains(e.Parent!)
                                                   && !existing.Contains(e.Parent!)))
            warnings.Add($"Entity '{e.Name}': parent '{e.Parent}' not found — it will import as top-level.");

        // Local function, so the checks below share the two sets built above.
        bool Resolvable(string name) => sheetEntities.Contains(name) || existing.Contains(name);

        var aliasOk = 0;
        foreach (var a in data.LegacyAliases)
        {
            if (!Resolvable(a.Entity)) warnings.Add($"Alias '{a.Alias}': entity '{a.Entity}' not found — row skipped.");
            else aliasOk++;
        }
        // Only rows whose entity resolves are counted. ApplyImport adds an alias only when it is
        // not already a synonym, so the applied count can be lower.
        if (aliasOk > 0)
            warnings.Add($"{aliasOk} alias row(s) from an older workbook will import as synonyms (aliases were folded into synonyms; bindings carry per-model names).");
        var bindOk = 0;
        foreach (var b in data.Bindings)
        {
            // Rows counted as skipped here are also skipped by ApplyImport, because Find returns
            // null for them.
            if (!Resolvable(b.Entity)) warnings.Add($"Binding on '{b.Model}.{b.Table}': entity '{b.Entity}' not found — row skipped.");
            else bindOk++;
        }

        var relOk = 0;
        foreach (var r in data.Relationships)
        {
            // A relationship needs both ends. Either one missing skips the row.
            if (!Resolvable(r.Subject) || !Resolvable(r.Object))
                warnings.Add($"Relationship '{r.Subject} {r.Verb} {r.Object}': entity not found — row skipped.");
            else relOk++;
        }

        // Counted case-insensitively, the same way ApplyImport decides whether to add a model.
        var newModels = data.MemberModels.Count(m => !doc.MemberModels.Contains(m, System.StringComparer.OrdinalIgnoreCase));

        return new OntologyImportPreview(
            EntitiesToCreate: newEnt, EntitiesToUpdate: updEnt,
            LegacyAliasRows: aliasOk, BindingRows: bindOk, NewMemberModels: newModels,
            Warnings: warnings, Data: data, PredicateRows: relOk);
    }

    /// <summary>
    /// Applies a preview result. Upsert semantics: adds/overwrites, never deletes.
    /// </summary>
    public OntologyImportResult ApplyImport(OntologyDocument doc, OntologyImportPreview preview)
    {
        // Preview data is not re-validated here. Names that no longer resolve because the document
        // changed after the preview are simply skipped, since Find returns null.
        var data = preview.Data;
        int entitiesCreated = 0, entitiesUpdated = 0, alias = 0, bindingsAdded = 0, bindingsUpdated = 0;

        // Models are added only when absent ignoring case, so re-importing adds no duplicates.
        foreach (var m in data.MemberModels)
            if (!doc.MemberModels.Contains(m, System.StringComparer.OrdinalIgnoreCase)) doc.MemberModels.Add(m);
        // A blank description keeps the current one. The sheet's Name value is not applied to the
        // document.
        if (!string.IsNullOrWhiteSpace(data.Description)) doc.Description = data.Description;

        // Entities first, then parents (by label).
        foreach (var er in data.Entities)
        {
            // Entities are matched by label ignoring case, so "order" in the sheet updates an
            // existing "Order".
            var ent = Find(er.Name, doc);
            if (ent == null)
            {
                ent = new OntologyEntity { Id = OntologyIds.NewEntityId(er.Name), Label = er.Name };
                doc.Entities.Add(ent); entitiesCreated++;
            }
            else entitiesUpdated++;
            // Blank cells keep existing values, but a non-blank Synonyms cell replaces the whole
            // list. For example, " a; ;b " becomes ["a","b"].
            if (!string.IsNullOrWhiteSpace(er.Definition)) ent.Definition = er.Definition;
            if (!string.IsNullOrWhiteSpace(er.Synonyms))
                ent.Synonyms = er.Synonyms.Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList();
            // Import is authoritative for the flag.
            ent.NeedsReview = IsYes(er.NeedsReview);
        }
        // This second pass runs after every entity exists, so a parent listed further down the
        // sheet still resolves. A blank parent cell clears an existing Broader.
        foreach (var er in data.Entities)
        {
            var ent = Find(er.Name, doc)!;
            ent.Broader = string.IsNullOrWhiteSpace(er.Parent) ? null : Find(er.Parent!, doc)?.Id;
        }

        // Runs after the synonym replacement above, so legacy aliases are appended to the new list
        // rather than overwritten. The alias row's model column is not used.
        foreach (var ar in data.LegacyAliases)
        {
            var ent = Find(ar.Entity, doc);
            if (ent != null && !ent.Synonyms.Contains(ar.Alias, System.StringComparer.OrdinalIgnoreCase))
            { ent.Synonyms.Add(ar.Alias); alias++; }
        }

        // Rows whose entity cannot be found are dropped without a warning here, since the preview
        // already reported them.
        foreach (var br in data.Bindings)
        {
            var ent = Find(br.Entity, doc);
            if (ent == null) continue;
            // The External column decides the shape. (Older workbooks marked external bindings
            // solely by the presence of an external system tag, so accept that too.)
            bool ext = IsYes(br.External) || (!string.IsNullOrWhiteSpace(br.ExternalSystem) && string.IsNullOrWhiteSpace(br.Model));
            // Upsert: re-running an import must not stack duplicate bindings.
            var b = ext
                ? ent.Bindings.FirstOrDefault(x => x.IsExternal
                    && string.Equals(x.ExternalSystem ?? "", br.ExternalSystem ?? "", System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Locator ?? "", br.Locator ?? "", System.StringComparison.OrdinalIgnoreCase))
                : ent.Bindings.FirstOrDefault(x => !x.IsExternal
                    && string.Equals(x.Model ?? "", br.Model ?? "", System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Table ?? "", br.Table ?? "", System.StringComparison.OrdinalIgnoreCase));
            // Matching stays within one shape. External bindings match on system and locator,
            // internal ones on model and table, ignoring case and treating null as "". For
            // example, an existing Sales/dbo.Cust binding is updated by a row "sales","DBO.CUST".
            if (b == null) { b = new OntologyBinding(); ent.Bindings.Add(b); bindingsAdded++; } else bindingsUpdated++;

            // Clearing the other shape's fields keeps each binding purely external or purely
            // internal.
            if (ext)
            {
                // ExternalSystem becomes "" rather than null when an external row has no system
                // tag, for example one marked only by the External column.
                b.ExternalSystem = br.ExternalSystem ?? "";
                b.Locator = br.Locator;
                b.Model = null;
                b.Table = null;
                b.KeyColumns = new List<string>();
            }
            else
            {
                b.Model = br.Model;
                b.Table = br.Table;
                // Key columns are replaced from the row, not merged. A blank cell gives an empty
                // list.
                b.KeyColumns = SplitList(br.KeyColumns, ';');
                b.ExternalSystem = null;
                b.Locator = null;
            }
            // Like the entity flag, the sheet value overwrites the flag on both new and matched
            // bindings.
            b.NeedsReview = IsYes(br.NeedsReview);
        }

        var predicatesAdded = 0;
        foreach (var rr in data.Relationships)
        {
            var subj = Find(rr.Subject, doc);
            var obj = Find(rr.Object, doc);
            if (subj == null || obj == null) continue;
            // A blank verb becomes "relates to", which is also the label used for matching.
            var verb = string.IsNullOrWhiteSpace(rr.Verb) ? "relates to" : rr.Verb.Trim();
            // Predicates are keyed by subject id, object id and verb ignoring case. A match only
            // has its flag refreshed and is not counted as added.
            var pred = doc.Predicates.FirstOrDefault(p => p.Subject == subj.Id && p.Object == obj.Id
                && string.Equals(p.Label, verb, System.StringComparison.OrdinalIgnoreCase));
            if (pred == null) { pred = new OntologyPredicate { Subject = subj.Id, Label = verb, Object = obj.Id }; doc.Predicates.Add(pred); predicatesAdded++; }
            // Import is authoritative for the flag.
            pred.NeedsReview = IsYes(rr.NeedsReview);
        }

        // The warnings are passed through from the preview. Nothing applied here adds new ones.
        return new OntologyImportResult(entitiesCreated, entitiesUpdated, alias, bindingsAdded, bindingsUpdated, preview.Warnings, predicatesAdded);
    }

    /// <summary>
    /// The first entity whose label matches, ignoring case, wins when labels repeat.
    /// </summary>
    private static OntologyEntity? Find(string name, OntologyDocument doc) =>
        doc.Entities.FirstOrDefault(e => string.Equals(e.Label, name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every sheet is optional, and columns are found by header text, so columns may be reordered
    /// or missing. A missing column yields null cells. Rows with a blank key cell are skipped.
    /// </summary>
    private static OntologyXlsxData Parse(OslSpreadsheet.Models.oWorkbook wb)
    {
        string? label = null;
        string? desc = null;
        var models = new List<string>();
        var entities = new List<EntityRow>();
        var aliases = new List<AliasRow>();
        var bindings = new List<BindingRow>();
        var relationships = new List<RelationshipRow>();

        var ws = Sheet(wb, OntologySheet);
        if (ws != null)
        {
            var h = HeaderMap(ws);
            label = Cell(ws, 2, h, "Name");
            desc = Cell(ws, 2, h, "Description");
            models = SplitList(Cell(ws, 2, h, "Member Models"), ';');
        }

        ws = Sheet(wb, EntitiesSheet);
        if (ws != null)
        {
            var h = HeaderMap(ws);
            // Data starts at row 2, under the header row read by HeaderMap.
            for (int r = 2; r <= ws.RowCount; r++)
            {
                var name = Cell(ws, r, h, "Entity");
                if (string.IsNullOrWhiteSpace(name)) continue;
                entities.Add(new EntityRow(
                    name.Trim(),
                    Cell(ws, r, h, "Parent Entity/Level")?.Trim(),
                    Cell(ws, r, h, "Definition"),
                    Cell(ws, r, h, "Synonyms"),
                    Cell(ws, r, h, "Needs Review")));
            }
        }

        // Legacy sheet, still read so pre-merge workbooks round-trip.
        ws = Sheet(wb, LegacyAliasesSheet);
        if (ws != null)
        {
            var h = HeaderMap(ws);
            for (int r = 2; r <= ws.RowCount; r++)
            {
                var entity = Cell(ws, r, h, "Entity/Level");
                var alias = Cell(ws, r, h, "Alias");
                if (string.IsNullOrWhiteSpace(entity) || string.IsNullOrWhiteSpace(alias)) continue;
                // The model column falls back to "" when absent. The entity and alias values are
                // trimmed here.
                aliases.Add(new AliasRow(entity.Trim(), Cell(ws, r, h, "Model (or source tag)")?.Trim() ?? "", alias.Trim()));
            }
        }

        ws = Sheet(wb, BindingsSheet);
        if (ws != null)
        {
            var h = HeaderMap(ws);
            for (int r = 2; r <= ws.RowCount; r++)
            {
                var entity = Cell(ws, r, h, "Entity/Level");
                if (string.IsNullOrWhiteSpace(entity)) continue;
                var row = new BindingRow(
                    entity.Trim(),
                    Cell(ws, r, h, "Model")?.Trim(),
                    Cell(ws, r, h, "Table")?.Trim(),
                    Cell(ws, r, h, "Key Columns"),
                    Cell(ws, r, h, "External"),
                    Cell(ws, r, h, "External System")?.Trim(),
                    Cell(ws, r, h, "External Locator")?.Trim(),
                    Cell(ws, r, h, "Needs Review"));
                // The row is kept only if it has a model, system or locator. A row with only a
                // table is dropped.
                if (!string.IsNullOrWhiteSpace(row.Model) || !string.IsNullOrWhiteSpace(row.ExternalSystem) || !string.IsNullOrWhiteSpace(row.Locator))
                    bindings.Add(row);
            }
        }

        ws = Sheet(wb, RelationshipsSheet);
        if (ws != null)
        {
            var h = HeaderMap(ws);
            for (int r = 2; r <= ws.RowCount; r++)
            {
                var subj = Cell(ws, r, h, "Subject");
                var obj = Cell(ws, r, h, "Object");
                if (string.IsNullOrWhiteSpace(subj) || string.IsNullOrWhiteSpace(obj)) continue;
                relationships.Add(new RelationshipRow(
                    subj.Trim(), Cell(ws, r, h, "Verb")?.Trim() ?? "", obj.Trim(), Cell(ws, r, h, "Needs Review")));
            }
        }

        return new OntologyXlsxData(label, desc, models, entities, aliases, bindings, relationships);
    }

    /// <summary>
    /// Null becomes an empty list. Empty and whitespace-only entries are removed after trimming.
    /// </summary>
    private static List<string> SplitList(string? text, char separator) =>
        (text ?? "").Split(separator, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Trimmed and case-insensitive. " yes " is true, while "1" and "N" are false.
    /// </summary>
    private static bool IsYes(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        (value.Trim().Equals("Y", System.StringComparison.OrdinalIgnoreCase) ||
         value.Trim().Equals("Yes", System.StringComparison.OrdinalIgnoreCase) ||
         value.Trim().Equals("True", System.StringComparison.OrdinalIgnoreCase));

    // ---------- low-level helpers ----------

    private static void WriteHeader(oSpreadsheet ws, params string[] headers)
    {
        // Columns are 1-based, so headers fill row 1 starting at column 1.
        for (int i = 0; i < headers.Length; i++)
            ws.AddCell(1, i + 1, headers[i]).Style = HeaderStyle;
        ws.FreezeRows = 1;
    }

    private static void Finish(oSpreadsheet ws)
    {
        ws.AutoFitColumns(10, 70);
        ws.SetAutoFilter();
    }

    /// <summary>
    /// The first sheet whose name matches ignoring case is used. If none matches, the result is
    /// null.
    /// </summary>
    private static oSpreadsheet? Sheet(OslSpreadsheet.Models.oWorkbook wb, string name) =>
        wb.Sheets.FirstOrDefault(s => s.SheetName.Equals(name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Header text is trimmed and keyed ignoring case, and blank header cells are ignored. If a
    /// header repeats, the later column in the row overwrites the earlier one.
    /// </summary>
    private static Dictionary<string, int> HeaderMap(oSpreadsheet sheet)
    {
        var map = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var cell in sheet.GetRow(1))
            if (!string.IsNullOrWhiteSpace(cell.Value)) map[cell.Value.Trim()] = cell.Column;
        return map;
    }

    /// <summary>
    /// Returns null when the header is absent or no cell exists at that position. Each call scans
    /// all of the sheet's cells.
    /// </summary>
    private static string? Cell(oSpreadsheet sheet, int row, Dictionary<string, int> headers, string header)
    {
        if (!headers.TryGetValue(header, out var col)) return null;
        return sheet.Cells.FirstOrDefault(c => c.Row == row && c.Column == col)?.Value;
    }

    /// <summary>
    /// Row records hold the cell text as Parse produced it. Flags and lists are interpreted only in
    /// ApplyImport.
    /// </summary>
    public record EntityRow(string Name, string? Parent, string? Definition, string? Synonyms, string? NeedsReview);
    public record AliasRow(string Entity, string? Model, string Alias);
    public record BindingRow(string Entity, string? Model, string? Table, string? KeyColumns, string? External, string? ExternalSystem, string? Locator, string? NeedsReview);
    public record RelationshipRow(string Subject, string Verb, string Object, string? NeedsReview);
    public record OntologyXlsxData(string? Label, string? Description, List<string> MemberModels, List<EntityRow> Entities, List<AliasRow> LegacyAliases, List<BindingRow> Bindings, List<RelationshipRow> Relationships)
    {
        /// <summary>
        /// The six-argument form sets Relationships to an empty list.
        /// </summary>
        public OntologyXlsxData(string? Label, string? Description, List<string> MemberModels, List<EntityRow> Entities, List<AliasRow> LegacyAliases, List<BindingRow> Bindings)
            : this(Label, Description, MemberModels, Entities, LegacyAliases, Bindings, new List<RelationshipRow>())
        {
        }
    }
}
