/*
 * Turns an ontology document into a single Markdown or HTML string, built in memory with no file
 * or network access. Both exporters follow the same order: a header with member models and a
 * needs-review count, a diagram (Mermaid text for Markdown, inline SVG for HTML), one section per
 * entity, then a list of relationship sentences. Flatten decides the entity order and depth, which
 * drive heading levels, diagram node order and SVG row positions. Join tables come from
 * OntologyJoins.Derive, computed once per export and filtered per entity. Each call builds its own
 * StringBuilder, so nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models.Ontology;

namespace AldaNo.Core.Services;

/// <summary>
/// Renders an ontology as shareable HTML/Markdown — pure and synchronous, no I/O.
/// Output covers an executive summary, a Mermaid diagram (Markdown) or a hand-rolled SVG map (HTML),
/// per-entity bindings/join keys/known-elsewhere, and a relationship list.
/// </summary>
public static class OntologyDocsExporter
{
    // ── Markdown ──────────────────────────────────────────────────────────────────

    public static string ExportMarkdown(OntologyDocument doc, DateTime? generatedOn = null)
    {
        var sb = new StringBuilder();
        // Joins are derived once for the whole document and then filtered per entity below, rather
        // than re-derived inside the entity loop.
        var derivedJoins = OntologyJoins.Derive(doc);

        sb.AppendLine($"# {doc.Label} — Ontology");
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(doc.Description))
        {
            sb.AppendLine(doc.Description);
            sb.AppendLine();
        }
        // Passing generatedOn pins the printed date; without it the current local date is used, so
        // two otherwise identical exports on different days differ in this line.
        sb.AppendLine($"> Generated {(generatedOn ?? DateTime.Now):yyyy-MM-dd} by AldaNo — regenerate after changes; this document derives entirely from the ontology file.");
        sb.AppendLine();
        sb.AppendLine($"**Member models:** {string.Join(", ", doc.MemberModels)}");
        var needsReviewCount = CountNeedsReview(doc);
        if (needsReviewCount > 0)
            sb.AppendLine($"\n**⚠ {needsReviewCount} item(s) still flagged needs-review** — treat those facts as unconfirmed.");
        sb.AppendLine();

        if (doc.Entities.Count > 0)
        {
            sb.AppendLine("## Map");
            sb.AppendLine();
            sb.AppendLine("```mermaid");
            sb.Append(BuildMermaid(doc));
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("*(GitHub, GitLab, and Azure DevOps render this block as a diagram automatically.)*");
            sb.AppendLine();
        }

        foreach (var (entity, depth) in Flatten(doc))
        {
            // Heading depth is the hierarchy depth plus two, so roots get "##" under the "#"
            // title. It is capped at six because Markdown has only six levels: depth 5 would give
            // 7 and becomes 6.
            sb.AppendLine($"{new string('#', Math.Min(depth + 2, 6))} {entity.Label}{(entity.NeedsReview ? " ❓" : "")}");
            sb.AppendLine();

            // Only nested rows name their parent; rows Flatten places at depth 0 get no "Level of"
            // line.
            if (depth > 0)
            {
                var parent = FindParent(doc, entity);
                if (parent is not null) sb.AppendLine($"*Level of **{parent.Label}***");
            }
            // The "\n" prefixes give each block a blank line above it, so Markdown renders them as
            // separate paragraphs.
            if (!string.IsNullOrWhiteSpace(entity.Definition)) sb.AppendLine($"\n{entity.Definition}");
            if (entity.Synonyms.Count > 0) sb.AppendLine($"\n**Synonyms:** {string.Join(", ", entity.Synonyms)}");

            var knownAs = KnownAs(entity);
            if (knownAs is { Count: > 0 })
            {
                sb.AppendLine("\n**Known elsewhere as:**");
                foreach (var (name, model) in knownAs)
                    sb.AppendLine($"- **{name}** (in {model})");
            }

            if (entity.Bindings.Count > 0)
            {
                sb.AppendLine("\n| Where it lives | Table | Identity key(s), best first |");
                sb.AppendLine("|---|---|---|");
                foreach (var b in entity.Bindings)
                {
                    // External bindings have no model table, so the system and locator fill the
                    // first two columns and the key column shows a dash.
                    if (b.IsExternal)
                        sb.AppendLine($"| {b.ExternalSystem} *(external)* | {b.Locator} | — |");
                    else
                        sb.AppendLine($"| {b.Model} | {b.Table} | {FormatKeys(b)}{(b.NeedsReview ? " ❓" : "")} |");
                }
            }

            // Joins are matched to the entity by an exact, case-sensitive comparison of
            // EntityLabel with Label, not by Id.
            var joins = derivedJoins.Where(j => j.EntityLabel == entity.Label).ToList();
            if (joins.Count > 0)
            {
                sb.AppendLine("\n**How to join across models:**");
                sb.AppendLine();
                sb.AppendLine("| Model A | Model B | Match on |");
                sb.AppendLine("|---|---|---|");
                foreach (var j in joins)
                    sb.AppendLine($"| {j.ModelA}.{j.TableA} | {j.ModelB}.{j.TableB} | {FormatJoinKeys(j)} |");
            }

            sb.AppendLine();
        }

        var sentences = Sentences(doc);
        if (sentences is { Count: > 0 })
        {
            sb.AppendLine("## Relationships");
            sb.AppendLine();
            sb.AppendLine("How the concepts relate — every verb below was asserted by a person, never inferred:");
            sb.AppendLine();
            foreach (var (subj, verb, obj, needsReview) in sentences)
                sb.AppendLine($"- **{subj}** *{verb}* **{obj}**{(needsReview ? " ❓" : "")}");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    // ── HTML ──────────────────────────────────────────────────────────────────────

    public static string ExportHtml(OntologyDocument doc, DateTime? generatedOn = null)
    {
        var sb = new StringBuilder();
        var derivedJoins = OntologyJoins.Derive(doc);

        sb.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\">");
        // Every value taken from the document goes through H so that markup characters in labels
        // or definitions show as text.
        sb.AppendLine($"<title>{H(doc.Label)} — Ontology</title>");
        // The stylesheet is inline, so the exported HTML is one self-contained file.
        sb.AppendLine("""
<style>
  body { font-family: -apple-system, "Segoe UI", Roboto, sans-serif; max-width: 900px; margin: 32px auto; padding: 0 20px; color: #1a1a2e; line-height: 1.55; }
  h1 { border-bottom: 2px solid #6750a4; padding-bottom: 6px; }
  h2, h3, h4 { margin-top: 28px; color: #2d2d44; }
  table { border-collapse: collapse; width: 100%; margin: 10px 0 18px; font-size: 14px; }
  th, td { border: 1px solid #d5d5e0; padding: 6px 10px; text-align: left; }
  th { background: #f2f0fa; }
  .meta { color: #666; font-size: 13px; }
  .level { color: #666; font-style: italic; }
  .flag { color: #b45309; }
  .alias { background: #eef7ee; border: 1px solid #cfe6cf; border-radius: 4px; padding: 1px 7px; margin-right: 4px; display: inline-block; font-size: 13px; }
  code { background: #f4f4f8; padding: 1px 5px; border-radius: 3px; font-size: 13px; }
</style></head><body>
""");

        sb.AppendLine($"<h1>{H(doc.Label)} — Ontology</h1>");
        if (!string.IsNullOrWhiteSpace(doc.Description)) sb.AppendLine($"<p>{H(doc.Description)}</p>");
        sb.AppendLine($"<p class=\"meta\">Generated {(generatedOn ?? DateTime.Now):yyyy-MM-dd} by AldaNo — regenerate after changes; this document derives entirely from the ontology file.</p>");
        sb.AppendLine($"<p><b>Member models:</b> {H(string.Join(", ", doc.MemberModels))}</p>");

        var needsReviewCount = CountNeedsReview(doc);
        if (needsReviewCount > 0)
            sb.AppendLine($"<p class=\"flag\"><b>⚠ {needsReviewCount} item(s) still flagged needs-review</b> — treat those facts as unconfirmed.</p>");

        if (doc.Entities.Count > 0)
        {
            sb.AppendLine("<h2>Map</h2>");
            sb.AppendLine("<div style=\"overflow-x:auto\">");
            // The SVG width grows with the longest labels, so the wrapping div scrolls
            // horizontally instead of stretching the page.
            sb.AppendLine(BuildSvgMap(doc));
            sb.AppendLine("</div>");
        }

        foreach (var (entity, depth) in Flatten(doc))
        {
            // The same depth+2 rule as the Markdown headings, capped at h6.
            var headingLevel = $"h{Math.Min(depth + 2, 6)}";
            sb.AppendLine($"<{headingLevel}>{H(entity.Label)}{(entity.NeedsReview ? " <span class=\"flag\">❓</span>" : "")}</{headingLevel}>");

            if (depth > 0)
            {
                var parent = FindParent(doc, entity);
                if (parent is not null) sb.AppendLine($"<p class=\"level\">Level of <b>{H(parent.Label)}</b></p>");
            }
            if (!string.IsNullOrWhiteSpace(entity.Definition)) sb.AppendLine($"<p>{H(entity.Definition)}</p>");
            if (entity.Synonyms.Count > 0) sb.AppendLine($"<p><b>Synonyms:</b> {H(string.Join(", ", entity.Synonyms))}</p>");

            var knownAs = KnownAs(entity);
            if (knownAs is { Count: > 0 })
            {
                // Aliases are inline spans inside one paragraph rather than a list, styled by the
                // .alias rule above.
                sb.Append("<p><b>Known elsewhere as:</b> ");
                foreach (var (name, model) in knownAs)
                    sb.Append($"<span class=\"alias\">{H(name)} <small>(in {H(model)})</small></span>");
                sb.AppendLine("</p>");
            }

            if (entity.Bindings.Count > 0)
            {
                sb.AppendLine("<table><thead><tr><th>Where it lives</th><th>Table</th><th>Identity key(s), best first</th></tr></thead><tbody>");
                foreach (var b in entity.Bindings)
                {
                    if (b.IsExternal)
                        sb.AppendLine($"<tr><td>{H(b.ExternalSystem)} <i>(external)</i></td><td>{H(b.Locator)}</td><td>—</td></tr>");
                    else
                        sb.AppendLine($"<tr><td>{H(b.Model)}</td><td>{H(b.Table)}</td><td>{H(FormatKeys(b))}{(b.NeedsReview ? " <span class=\"flag\">❓</span>" : "")}</td></tr>");
                }
                sb.AppendLine("</tbody></table>");
            }

            var joins = derivedJoins.Where(j => j.EntityLabel == entity.Label).ToList();
            if (joins.Count > 0)
            {
                sb.AppendLine("<p><b>How to join across models:</b></p>");
                sb.AppendLine("<table><thead><tr><th>Model A</th><th>Model B</th><th>Match on</th></tr></thead><tbody>");
                foreach (var j in joins)
                    sb.AppendLine($"<tr><td>{H(j.ModelA)}.{H(j.TableA)}</td><td>{H(j.ModelB)}.{H(j.TableB)}</td><td>{H(FormatJoinKeys(j))}</td></tr>");
                sb.AppendLine("</tbody></table>");
            }
        }

        var sentences = Sentences(doc);
        if (sentences is { Count: > 0 })
        {
            sb.AppendLine("<h2>Relationships</h2>");
            sb.AppendLine("<p class=\"meta\">How the concepts relate — every verb below was asserted by a person, never inferred.</p>");
            sb.AppendLine("<ul>");
            foreach (var (subj, verb, obj, needsReview) in sentences)
                sb.AppendLine($"<li><b>{H(subj)}</b> <i>{H(verb)}</i> <b>{H(obj)}</b>{(needsReview ? " <span class=\"flag\">❓</span>" : "")}</li>");
            sb.AppendLine("</ul>");
        }

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ── Shared helpers ────────────────────────────────────────────────────────────

    private static List<(string Subject, string Verb, string Object, bool NeedsReview)>? Sentences(OntologyDocument doc)
    {
        // Subject and object ids are resolved to the first entity with a matching Id. Predicates
        // with either end unresolved are dropped, and a blank label becomes "relates to". The
        // result is always a list, possibly empty.
        return doc.Predicates
            .Select(p => (
                Subj: doc.Entities.FirstOrDefault(e => e.Id == p.Subject),
                Obj: doc.Entities.FirstOrDefault(e => e.Id == p.Object),
                P: p))
            .Where(x => x.Subj is not null && x.Obj is not null)
            .Select(x => (x.Subj!.Label, string.IsNullOrWhiteSpace(x.P.Label) ? "relates to" : x.P.Label.Trim(), x.Obj!.Label, x.P.NeedsReview))
            .ToList();
    }

    /// <summary>
    /// Lists the table names an entity goes by in member models. Only internal bindings with both
    /// table and model set, and whose table differs from the entity label ignoring case, are kept,
    /// grouped by table ignoring case. Example: for "Customer" with bindings Sales.Client,
    /// CRM.client and Billing.Customer, the result is ("Client", "Sales, CRM"), using the
    /// first-seen spelling as the key; Billing.Customer is dropped as matching the label.
    /// </summary>
    private static List<(string Name, string Model)>? KnownAs(OntologyEntity entity)
    {
        return entity.Bindings
            .Where(b => !b.IsExternal && !string.IsNullOrWhiteSpace(b.Table) && !string.IsNullOrWhiteSpace(b.Model)
                        && !string.Equals(b.Table, entity.Label, StringComparison.OrdinalIgnoreCase))
            .GroupBy(b => b.Table, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, string.Join(", ", g.Select(b => b.Model))))
            .ToList();
    }

    /// <summary>
    /// Emits the Mermaid graph in four passes: entity nodes, predicate edges, broader-to-narrower
    /// edges, then binding nodes with their links. Node ids are assigned in the first pass, so they
    /// follow Flatten order.
    /// </summary>
    private static string BuildMermaid(OntologyDocument doc)
    {
        // Labels are written inside double quotes, so embedded quotes are replaced with Mermaid's
        // #quot; entity.
        static string Esc(string text) => text.Replace("\"", "#quot;");

        var sb = new StringBuilder();
        sb.AppendLine("graph LR");

        var ids = new Dictionary<string, string>();
        var n = 0;
        // Lazily maps each entity Id to a short node id e0, e1, …, so any later reference to the
        // same entity reuses its node.
        string IdFor(OntologyEntity e) => ids.TryGetValue(e.Id, out var id) ? id : (ids[e.Id] = $"e{n++}");

        foreach (var (entity, _) in Flatten(doc))
        {
            var label = entity.Label;
            var alternates = KnownAs(entity);
            if (alternates is { Count: > 0 })
                label += "<br/><i>aka " + string.Join(", ", alternates.Select(a => a.Name)) + "</i>";
            sb.AppendLine($"  {IdFor(entity)}[\"{Esc(label)}\"]");
        }
        foreach (var p in doc.Predicates)
        {
            var subj = doc.Entities.FirstOrDefault(e => e.Id == p.Subject);
            var obj = doc.Entities.FirstOrDefault(e => e.Id == p.Object);
            if (subj is null || obj is null) continue;
            // The same blank-label default as Sentences, so the diagram and the relationship list
            // agree.
            var verb = string.IsNullOrWhiteSpace(p.Label) ? "relates to" : p.Label.Trim();
            sb.AppendLine($"  {IdFor(subj)} -- \"{Esc(verb)}\" --> {IdFor(obj)}");
        }
        foreach (var (entity, _) in Flatten(doc))
        {
            if (entity.Broader is null) continue;
            var parent = doc.Entities.FirstOrDefault(e => e.Id == entity.Broader);
            // Hierarchy edges run from parent to child and carry no label, which sets them apart
            // from the labelled predicate edges.
            if (parent is not null) sb.AppendLine($"  {IdFor(parent)} --> {IdFor(entity)}");
        }

        // Binding nodes are deduplicated by their display label ignoring case, so two entities
        // bound to the same model table share one node. The node is declared once, but every
        // binding still adds its own link.
        var modelNodeIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int modelIndex = 0;
        foreach (var (entity, _) in Flatten(doc))
            foreach (var binding in entity.Bindings)
            {
                var label = binding.IsExternal ? $"{binding.ExternalSystem}: {binding.Locator}" : $"{binding.Model} — {binding.Table}";
                if (!modelNodeIds.TryGetValue(label, out var nodeId))
                {
                    modelNodeIds[label] = nodeId = $"m{modelIndex++}";
                    // External targets use Mermaid's asymmetric shape and model tables the
                    // cylinder shape; links are dotted for external and solid for model bindings.
                    sb.AppendLine(binding.IsExternal
                        ? $"  {nodeId}>\"{Esc(label)}\"]"
                        : $"  {nodeId}[(\"{Esc(label)}\")]");
                }
                sb.AppendLine(binding.IsExternal ? $"  {IdFor(entity)} -.- {nodeId}" : $"  {IdFor(entity)} --- {nodeId}");
            }

        return sb.ToString();
    }

    /// <summary>
    /// Hand-rolled, dependency-free SVG map — edges coloured by hierarchy root, solid for model
    /// bindings and dashed for external ones.
    /// </summary>
    private static string BuildSvgMap(OntologyDocument doc)
    {
        // Both box kinds are 30 tall on a 44 row pitch, which leaves a 14 gap between rows.
        const double conceptTitleH = 30, modelTitleH = 30, rowH = 44, leftX = 10;

        string[] palette = ["#6750a4", "#2e7d32", "#b45309", "#1565c0", "#ad1457", "#00695c"];

        // Rough width estimate of 24 padding plus 7.2 per character, e.g. "Customer" (8 chars)
        // gives 24 + 57.6 = 81.6.
        static double Width(string text) => 24 + text.Length * 7.2;

        var flat = Flatten(doc).ToList();

        var conceptBox = new Dictionary<string, (double X, double Y, double W)>(); // entity id → (x, y, width)
        double conceptMaxX = 0;
        for (var i = 0; i < flat.Count; i++)
        {
            var (entity, depth) = flat[i];
            // Each depth level indents by 26, and row i sits at y = 10 + 44·i, so the vertical
            // order is exactly Flatten order.
            var x = leftX + depth * 26;
            var width = Width(entity.Label);
            conceptBox[entity.Id] = (x, 10 + i * rowH, width);
            conceptMaxX = Math.Max(conceptMaxX, x + width);
        }
        // The model column starts 130 to the right of the widest concept box's right edge, leaving
        // room for the connecting curves.
        var modelColX = conceptMaxX + 130;

        // Distinct model boxes, with their measured widths, in flattened-document order.
        var modelBox = new Dictionary<string, (double Y, double W, bool External)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (entity, _) in flat)
            foreach (var b in entity.Bindings)
            {
                var label = b.IsExternal ? $"{b.ExternalSystem}: {b.Locator}" : $"{b.Model} — {b.Table}";
                if (!modelBox.ContainsKey(label))
                    modelBox[label] = (10 + modelBox.Count * rowH, Width(label), b.IsExternal);
            }

        // Colours are keyed by hierarchy root (not a positional palette index), so a broader/narrower
        // pair keeps the same colour even when another hierarchy's concept sits between them in document order.
        var familyColor = new Dictionary<string, string>();
        // Walks Broader links up to the hierarchy root and gives each root the next palette colour
        // on first use. The guard stops after 50 steps so a Broader cycle cannot loop forever, and
        // a missing parent ends the walk at the last entity found. With six colours, the seventh
        // root reuses the first.
        string ColorFor(OntologyEntity e)
        {
            var root = e;
            var guard = 0;
            while (root.Broader is not null && guard++ < 50)
            {
                var parent = doc.Entities.FirstOrDefault(rc => rc.Id == root.Broader);
                if (parent is null) break;
                root = parent;
            }
            return familyColor.TryGetValue(root.Id, out var c) ? c : (familyColor[root.Id] = palette[familyColor.Count % palette.Length]);
        }

        // Height covers the taller of the two columns, with at least one row. Example: 3 concepts
        // and 5 model boxes give 5·44 + 20 = 240.
        var height = (int)(Math.Max(flat.Count, Math.Max(modelBox.Count, 1)) * rowH) + 20;
        var svgWidth = modelColX + (modelBox.Count == 0 ? 0 : modelBox.Values.Max(v => v.W)) + 20;

        // Invariant culture keeps "." as the decimal separator; a comma from some locales would
        // corrupt SVG coordinates.
        string F(double v) => v.ToString("F1", CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{(int)svgWidth}\" height=\"{height}\" font-family=\"sans-serif\" font-size=\"12\">");

        // Curves are written before the boxes because SVG paints in document order, so the boxes
        // cover the curve ends.
        foreach (var (entity, _) in flat)
            foreach (var b in entity.Bindings)
            {
                var key = b.IsExternal ? $"{b.ExternalSystem}: {b.Locator}" : $"{b.Model} — {b.Table}";
                // The key must be built exactly as at the modelBox step above, or this lookup
                // throws.
                var (modelY, _, _) = modelBox[key];
                var (cx, cy, cw) = conceptBox[entity.Id];
                var cxRight = cx + cw;
                // 15 is half the 30-unit box height, so curves attach at the vertical centre of
                // each box.
                var cyMid = cy + 15;
                var modelYMid = modelY + 15;
                // Path starts at the concept's RIGHT edge (so it never tunnels through its own
                // label) and ends at the model's LEFT edge.
                var startX = cxRight;
                var endX = modelColX;
                // Putting both control points at the horizontal midpoint gives an S-curve that
                // leaves and enters both boxes horizontally.
                var midX = (startX + endX) / 2;
                sb.AppendLine($"<path d=\"M {F(startX)} {F(cyMid)} C {F(midX)} {F(cyMid)}, {F(midX)} {F(modelYMid)}, {F(endX)} {F(modelYMid)}\" fill=\"none\" stroke=\"{ColorFor(entity)}\" stroke-opacity=\"0.55\" stroke-width=\"1.6\"{(b.IsExternal ? " stroke-dasharray=\"5,4\"" : "")}/>");
            }

        foreach (var (entity, _) in flat)
        {
            var (x, y, w) = conceptBox[entity.Id];
            sb.AppendLine($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{conceptTitleH}\" rx=\"6\" fill=\"#f2f0fa\" stroke=\"{ColorFor(entity)}\"/>");
            // Text is offset 12 right and 19 down inside the box, which puts the baseline near the
            // middle of the 30-unit height.
            sb.AppendLine($"<text x=\"{F(x + 12)}\" y=\"{F(y + 19)}\">{H(entity.Label)}</text>");
        }

        foreach (var (modelLabel, (y, w, external)) in modelBox)
        {
            // External boxes are rounder (rx 14) and orange; model tables are squarer (rx 4) and
            // blue.
            sb.AppendLine($"<rect x=\"{F(modelColX)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{modelTitleH}\" rx=\"{(external ? 14 : 4)}\" fill=\"{(external ? "#fdf3e7" : "#eef4fb")}\" stroke=\"{(external ? "#b45309" : "#4a7ab5")}\"/>");
            sb.AppendLine($"<text x=\"{F(modelColX + 12)}\" y=\"{F(y + 19)}\">{H(modelLabel)}</text>");
        }

        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Depth-first pre-order: each entity returned by ChildrenOf is followed at once by its
    /// descendants, one level deeper. Entities the walk never reaches are appended at depth 0 in
    /// document order, so every entity appears. The result is a materialised list, so callers
    /// enumerating it more than once do not repeat the walk.
    /// </summary>
    private static IEnumerable<(OntologyEntity Entity, int Depth)> Flatten(OntologyDocument doc)
    {
        IEnumerable<(OntologyEntity, int)> Children(string? parentId, int depth)
        {
            foreach (var child in OntologyEdits.ChildrenOf(doc, parentId))
            {
                yield return (child, depth);
                foreach (var c in Children(child.Id, depth + 1)) yield return c;
            }
        }

        var rows = Children(null, 0).ToList();
        var seen = rows.Select(r => r.Item1.Id).ToHashSet();
        foreach (var orphan in doc.Entities.Where(e => !seen.Contains(e.Id)))
            rows.Add((orphan, 0));
        return rows;
    }

    /// <summary>
    /// Resolves Broader to the first entity with that Id; gives null when Broader is unset or
    /// points to no entity.
    /// </summary>
    private static OntologyEntity? FindParent(OntologyDocument doc, OntologyEntity entity)
        => entity.Broader is null ? null : doc.Entities.FirstOrDefault(e => e.Id == entity.Broader);

    /// <summary>
    /// Keys are numbered in their stored order, e.g. ["Id", "Email"] gives "1. Id; 2. Email"; with
    /// no keys, a dash.
    /// </summary>
    private static string FormatKeys(OntologyBinding b) =>
        b.KeyColumns.Count == 0 ? "—"
        : string.Join("; ", b.KeyColumns.Select((k, i) => $"{i + 1}. {k}"));

    /// <summary>
    /// Rank 1 keys print plainly and every other rank gets a "fallback:" prefix, e.g. "CustId =
    /// ClientId; fallback: Email = Mail".
    /// </summary>
    private static string FormatJoinKeys(DerivedJoin join) =>
        join.Keys.Count == 0 ? "(no keys declared yet)"
        : string.Join("; ", join.Keys.Select(k => k.Rank == 1 ? $"{k.KeyA} = {k.KeyB}" : $"fallback: {k.KeyA} = {k.KeyB}"));

    /// <summary>
    /// Each flag counts once, so a flagged entity with a flagged binding adds two to the total.
    /// </summary>
    private static int CountNeedsReview(OntologyDocument doc)
        => doc.Entities.Count(e => e.NeedsReview)
           + doc.Entities.SelectMany(e => e.Bindings).Count(b => b.NeedsReview)
           + doc.Predicates.Count(p => p.NeedsReview);

    /// <summary>
    /// Null becomes an empty string before encoding, so optional fields print as nothing.
    /// </summary>
    private static string H(string? text) => WebUtility.HtmlEncode(text ?? "");
}
