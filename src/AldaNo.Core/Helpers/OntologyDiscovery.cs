using AldaNo.Core.Models.Ontology;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Proposes entities for an ontology from physical tables that exist across its members but that
/// nobody has named as entities yet. Pure function — no I/O — so it is fully unit-testable.
///
/// Modeling stance: ontologies describe *objects of interest the business reasons about*, and
/// conceptualize the model grain. One entity per cross-model conceptual object; each member model
/// carries its own (possibly different/slimmer) binding.
/// </summary>
public static class OntologyDiscovery
{
    // Never propose more per kind than a user can reasonably review — a 2000-model tenant must not
    // flood the panel.
    private const int MaxSuggestionsPerKind = 40;

    /// <summary>Minimum pairwise column-set Jaccard similarity treated as structural agreement.</summary>
    private const double JaccardThreshold = 0.5;

    public static DiscoveryResult Discover(
        OntologyDocument doc,
        IReadOnlyList<OntologySchema> memberSchemas)
    {
        // Only relationship one-side tables compete as new entities; existing entities may still
        // pick up bindings from any table whose name matches them.
        var dimensions = DimensionCandidates(memberSchemas);

        var entityProposals = DiscoverEntities(doc, dimensions);
        // Known-name bindings scan every table, not just one-side tables, so an existing entity
        // can pick up a table that DimensionCandidates filtered out.
        entityProposals.AddRange(DiscoverKnownNameBindings(doc, AllTables(memberSchemas)));
        // Sorting happens after both proposal lists are merged, so the per-kind cap cuts across
        // new-entity and known-name suggestions alike.
        entityProposals = entityProposals
            .OrderBy(e => e.Confidence)
            .ThenByDescending(e => e.Bindings.Count)
            .ThenBy(e => e.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var predicateProposals = DiscoverPredicates(doc, memberSchemas);

        // Only the first MaxSuggestionsPerKind of each kind are returned, with the remainder
        // counted. For example, 55 proposals return 40 and report 15; fewer than 40 report 0.
        return new DiscoveryResult(
            entityProposals.Take(MaxSuggestionsPerKind).ToList(),
            Math.Max(0, entityProposals.Count - MaxSuggestionsPerKind),
            predicateProposals.Take(MaxSuggestionsPerKind).ToList(),
            Math.Max(0, predicateProposals.Count - MaxSuggestionsPerKind));
    }

    /// <summary>
    /// Proposes predicates from physical relationships: two entities (each bound to a table)
    /// joined by a real relationship in at least one member model. No language model, no invention.
    /// </summary>
    private static List<PredicateSuggestion> DiscoverPredicates(
        OntologyDocument doc, IReadOnlyList<OntologySchema> memberSchemas)
    {
        // Table→entity resolution: every entity inbound-bound to a table.
        var tableToEntities = new Dictionary<(string, string), List<OntologyEntity>>();
        foreach (var e in doc.Entities)
        {
            foreach (var b in e.Bindings)
            {
                // External bindings and bindings missing a model or table cannot be located in a
                // member schema, so they never resolve a relationship edge.
                if (b.IsExternal || string.IsNullOrWhiteSpace(b.Model) || string.IsNullOrWhiteSpace(b.Table)) continue;
                var key = (Norm(b.Model), Norm(b.Table));
                if (!tableToEntities.TryGetValue(key, out var list))
                    tableToEntities[key] = list = [];
                // An entity bound twice to the same table is listed once, so it yields one
                // candidate pair per edge.
                if (!list.Contains(e)) list.Add(e);
            }
        }

        var existing = doc.Predicates.Select(p => (p.Subject, p.Object)).ToHashSet();
        // (subject, object) → models that corroborate, and a citation per model.
        var found = new Dictionary<(string S, string O), (OntologyEntity A, OntologyEntity B, List<string> Citations)>();

        foreach (var m in memberSchemas)
        {
            foreach (var r in m.RelationshipEdges)
            {
                if (!tableToEntities.TryGetValue((Norm(m.ModelName), Norm(r.FromTable)), out var fromEntities)) continue;
                if (!tableToEntities.TryGetValue((Norm(m.ModelName), Norm(r.ToTable)), out var toEntities)) continue;
                foreach (var a in fromEntities)
                foreach (var b in toEntities)
                {
                    if (a.Id == b.Id) continue;
                    // A predicate already declared in either direction suppresses the proposal for
                    // both directions.
                    if (existing.Contains((a.Id, b.Id)) || existing.Contains((b.Id, a.Id))) continue;
                    // Pairs linked by a broader chain in either direction are skipped, because
                    // that hierarchy already relates them.
                    if (InSameHierarchy(doc, a, b)) continue; // structural, not a predicate
                    // The key keeps direction. Edges running both ways can produce one suggestion
                    // per direction.
                    var key = (a.Id, b.Id);
                    if (!found.TryGetValue(key, out var entry))
                        found[key] = entry = (a, b, new List<string>());
                    var note = $"{m.ModelName}: {r.FromTable} → {r.ToTable}";
                    // A citation is one model plus one table pair, deduplicated. Repeated
                    // identical edges in one model do not inflate the count used for ranking.
                    if (!entry.Citations.Contains(note)) entry.Citations.Add(note);
                }
            }
        }

        // Better-corroborated pairs come first, and labels break ties so the order is stable
        // before the cap in Discover. The reason text quotes at most three citations.
        return found.Values
            .OrderByDescending(f => f.Citations.Count)
            .ThenBy(f => f.A.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.B.Label, StringComparer.OrdinalIgnoreCase)
            .Select(f => new PredicateSuggestion(f.A.Id, f.A.Label, f.B.Id, f.B.Label,
                DiscoveryConfidence.High,
                $"Physical relationship in {f.Citations.Count} model(s) — {string.Join("; ", f.Citations.Take(3))}{(f.Citations.Count > 3 ? "; …" : "")}"))
            .ToList();
    }

    /// <summary>True if either entity is (transitively) the other's broader — hierarchy is
    /// derived from broader/narrower, so a "relationship" between such pairs is redundant.</summary>
    private static bool InSameHierarchy(OntologyDocument doc, OntologyEntity a, OntologyEntity b)
    {
        bool Ancestor(OntologyDocument d, OntologyEntity from, string targetId)
        {
            var cur = from.Broader;
            // The guard caps the walk at 50 broader steps, so a cycle in broader links still ends.
            // An unknown broader id yields null and stops the walk.
            for (int guard = 0; cur is not null && guard++ < 50; cur = d.Entities.FirstOrDefault(e => e.Id == cur)?.Broader)
                if (cur == targetId) return true;
            return false;
        }
        return Ancestor(doc, a, b.Id) || Ancestor(doc, b, a.Id);
    }

    private static List<EntitySuggestion> DiscoverEntities(OntologyDocument doc, List<TableRef> tables)
    {
        // Table pairs already bound to any entity are excluded from new-entity proposals.
        var bound = ExistingBindings(doc);
        var proposals = new List<EntitySuggestion>();

        // The "knows" signal extends to every physical table name: a table literally called
        // "Industry" is a key source of an "Industry" concept column and must not be proposed as
        // an entity — the ontology already knows the business words those columns stand for.
        var tableConcepts = tables.Select(t => NormalizeTable(t.Table.Name))
                                  .ToHashSet(StringComparer.Ordinal);

        // ---------- (3) core: recurring dimension tables ----------
        // A table NAME that keeps recurring across several member models is a genuine business
        // object's shape — e.g. "Product" with near-identical columns in every Contoso model.
        // Grouping by table name (not by column-set similarity) is the only robust rule across
        // two bank models whose customer tables are structurally unrelated: name recurrence is the
        // strongest cross-model signal that the same business object is meant.
        // Per recurring name, report two things across the member models that carry it:
        //   * shared identifier column(s) — the strongest join evidence (same key, same table
        //     shape); this is what proposes the entity's identity to the customer.
        //   * pairwise column overlap — structural confidence signal, since two unrelated tables
        //     sharing only technical boilerplate (IsActive/CreatedDate/…) is not the same object.
        foreach (var group in tables.GroupBy(t => NormalizeTable(t.Table.Name)).Where(g => !string.IsNullOrEmpty(g.Key)))
        {
            // Tables already bound in their model are dropped, and only the first table per model
            // is kept. A model with "Customer" and "Customers" therefore contributes one table.
            var inModel = group
                .Where(t => !bound.Contains((Norm(t.Model), Norm(t.Table.Name))))
                .GroupBy(t => t.Model, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            // The proposal needs at least two distinct models. One model's tables can never form a
            // recurring concept.
            if (inModel.Select(m => m.Model).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
                continue;

            // With no shared key-like columns, candidates below is empty and every binding carries
            // no key columns.
            var keyCols = SharedKeyColumns(inModel);
            // Keys that themselves point at other tables are REFERENCES, not identity (e.g. an
            // Office table's "IndustryId" is a pointer to the Industry table — the ontology
            // already knows Industry, the Office table is a fact carrying foreign keys). If every
            // shared key is foreign, the cluster is a fact/measure shape, not an entity.
            var foreignKeys = keyCols.Where(k => IsForeignKeyTo(k, group.Key, tableConcepts)).ToList();
            var ownKeys = keyCols.Except(foreignKeys, StringComparer.Ordinal).ToList();
            var overlap = PairwiseMaxJaccard(inModel);
            // Low only when every shared key points elsewhere. If there are no shared keys at all,
            // column overlap alone decides between High and Medium.
            var keysDecideIt = ownKeys.Count == 0 && foreignKeys.Count > 0;
            var confidence = keysDecideIt
                ? DiscoveryConfidence.Low
                : ownKeys.Count > 0 ? DiscoveryConfidence.High
                : overlap >= JaccardThreshold ? DiscoveryConfidence.High
                : DiscoveryConfidence.Medium;

            // Binding keys: the best-ranked own identity keys; without any own key, the first
            // shared key columns.
            var candidates = ownKeys.Count > 0 ? ProposeIdentityKeys(ownKeys, group.Key) : keyCols.Take(3).ToList();
            var keys = inModel.Select(m => new DiscoveredBinding(
                m.Model, m.Table.Name,
                candidates.Select(k => m.Table.Columns.First(c => Norm(c.Name) == k).Name).ToList()))
                .ToList();
            var reason = $"Tables named alike in {inModel.Count} models ({string.Join(", ", inModel.Select(m => m.Table.Name).Distinct())})";
            if (keysDecideIt)
                reason += $"; only shared identifier(s) reference other tables ({string.Join(", ", keys[0].KeyColumns)}) — looks like a fact/measure table, not an entity";
            else if (ownKeys.Count > 0)
                reason += $"; shared key column(s): {string.Join(", ", keys[0].KeyColumns)}";
            else if (overlap >= JaccardThreshold)
                reason += $"; {overlap:P0} column overlap";

            // The label is the normalized group key with its first letter upper-cased, so
            // "dim_customer" yields "Customer".
            proposals.Add(new EntitySuggestion(Prettify(group.Key), confidence, keys, reason));
        }

        return proposals;
    }

    /// <summary>
    /// Proposes extra PHYSICAL TABLE BINDINGS for ontology entities that already exist. When a
    /// model adds a table whose name matches an existing entity's name, one of its synonyms or
    /// one of its bound table names, the user must be able to re-bind it.
    ///
    /// DELIBERATELY name-only: no value inference, no key proposal.
    /// </summary>
    private static List<EntitySuggestion> DiscoverKnownNameBindings(OntologyDocument doc, List<TableRef> tables)
    {
        var proposals = new List<EntitySuggestion>();
        foreach (var entity in doc.Entities)
        {
            // The entity's label, synonyms and bound table names, all normalized, are the names a
            // new table may match.
            var names = new HashSet<string>(StringComparer.Ordinal)
            {
                NormalizeTable(entity.Label),
            };
            foreach (var syn in entity.Synonyms) names.Add(NormalizeTable(syn));
            foreach (var b in entity.Bindings)
                if (!b.IsExternal && !string.IsNullOrWhiteSpace(b.Table))
                    names.Add(NormalizeTable(b.Table));

            var boundSet = entity.Bindings
                .Where(b => !b.IsExternal && b.Model is not null && b.Table is not null)
                .Select(b => (Norm(b.Model!), Norm(b.Table!)))
                .ToHashSet();
            // Tables already bound to this entity are excluded, and at most one matching table per
            // model is proposed.
            var candidates = tables
                .Where(t => names.Contains(NormalizeTable(t.Table.Name))
                         && !boundSet.Contains((Norm(t.Model), Norm(t.Table.Name))))
                .GroupBy(t => t.Model, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            // No proposal is made when every matching table is already bound.
            if (candidates.Count == 0) continue;

            // Looks for a bound table name that differs from the label and also matches a
            // candidate. This lets the reason cite that binding instead of the label.
            var existing = entity.Bindings
                .FirstOrDefault(b => !b.IsExternal && !string.IsNullOrWhiteSpace(b.Table)
                                  && NormalizeTable(b.Table) != NormalizeTable(entity.Label)
                                  && candidates.Any(c => NormalizeTable(c.Table.Name) == NormalizeTable(b.Table)));
            var bySynonym = entity.Synonyms.FirstOrDefault(syn =>
                candidates.Any(c => NormalizeTable(c.Table.Name) == NormalizeTable(syn)));

            // Name-only proposals carry empty key lists, so no identity key is suggested for them.
            proposals.Add(new EntitySuggestion(
                entity.Label,
                DiscoveryConfidence.High, // name is the strongest signal, and name-only by design
                candidates.Select(c => new DiscoveredBinding(c.Model, c.Table.Name, [])).ToList(),
                existing is not null
                    ? $"'{candidates[0].Table.Name}' matches '{existing.Table}', a name existing entity '{entity.Label}' is already bound under (in {existing.Model})"
                    : bySynonym is not null
                        ? $"'{candidates[0].Table.Name}' matches synonym '{bySynonym}' of existing entity '{entity.Label}'"
                        : $"Table name matches existing entity '{entity.Label}' — propose as additional binding(s)"));
        }
        return proposals;
    }

    private static List<TableRef> AllTables(IReadOnlyList<OntologySchema> memberSchemas) =>
        memberSchemas.SelectMany(s => s.Tables.Select(t => new TableRef(s.ModelName, t))).ToList();

    /// <summary>Tables that plausibly represent a shared business entity: the relationship
    /// one-side tables of each model, or all its tables when it declares no one side.</summary>
    private static List<TableRef> DimensionCandidates(IReadOnlyList<OntologySchema> memberSchemas)
    {
        return memberSchemas
            .SelectMany(s =>
            {
                // Only relationship "1" sides are shared business entities; the N side must not
                // compete for the same binding. Without any declared one side, every table of
                // the model stays a candidate.
                var hasTopology = s.Tables.Any(t => t.IsRelationshipOneSide);
                // A model that marks any table as a one side keeps only those tables. A model that
                // marks none keeps all of its tables.
                return s.Tables.Where(t => !hasTopology || t.IsRelationshipOneSide)
                               .Select(t => new TableRef(s.ModelName, t));
            })
            .ToList();
    }

    /// <summary>
    /// Set intersection over key-like columns: a candidate shared key must exist in EVERY member
    /// table, not merely one of them. Requiring "key-like" (guid/id/key/code/number/num/no)
    /// additionally filters out helper-column noise (IsActive, CreatedDate, …) that carries no
    /// entity-conceptual information.
    /// </summary>
    private static List<string> SharedKeyColumns(List<TableRef> members)
    {
        // With fewer than two tables there is nothing to intersect, so no shared key is reported.
        if (members.Count < 2) return [];
        var columnSets = members.Select(m =>
            m.Table.Columns.Select(c => Norm(c.Name)).Where(IsKeyLike).ToHashSet(StringComparer.Ordinal)
        ).ToList();
        // Intersecting in place changes only the first set, which was built just above for this
        // call. Duplicate normalized names collapse, so "Cust_Id" and "CustID" count once.
        var shared = columnSets[0];
        foreach (var s in columnSets.Skip(1))
            shared.IntersectWith(s);
        return shared.ToList();
    }

    /// <summary>Highest Jaccard similarity of normalized column names over all member pairs.</summary>
    private static double PairwiseMaxJaccard(List<TableRef> members)
    {
        var best = 0d;
        for (int i = 0; i < members.Count; i++)
        {
            for (int j = i + 1; j < members.Count; j++)
            {
                var left = members[i].Table.Columns.Select(c => Norm(c.Name)).ToHashSet(StringComparer.Ordinal);
                var right = members[j].Table.Columns.Select(c => Norm(c.Name)).ToHashSet(StringComparer.Ordinal);
                // Pairs with an empty column set are skipped, so the union below is never zero.
                // For example, {id,name,code} against {id,name,desc} gives 2/4 = 0.5, which meets
                // JaccardThreshold.
                if (left.Count == 0 || right.Count == 0) continue;
                var intersection = left.Intersect(right).Count();
                var union = left.Union(right).Count();
                best = Math.Max(best, (double)intersection / union);
            }
        }
        return best;
    }

    /// <summary>
    /// Identifier suffixes, longest-first at the call site. "guid" (identifier by name),
    /// "number"/"num"/"no" (identifier by name — a table NAMED the ranking concept with a
    /// *Number suffix marks an identity key).
    /// </summary>
    private static readonly string[] KeySuffixes =
        ["guid", "id", "key", "code", "number", "num", "no"];

    /// <summary>
    /// The length check keeps a column named just "id" or "key" from counting as key-like. Only a
    /// name with something before the suffix qualifies.
    /// </summary>
    private static bool IsKeyLike(string normalizedColumn) =>
        KeySuffixes.Any(suffix => normalizedColumn.EndsWith(suffix, StringComparison.Ordinal)
                                  && normalizedColumn.Length > suffix.Length);

    /// <summary>
    /// True when this normalized key column, suffix-stripped, names ANOTHER table concept —
    /// i.e. it is a reference/pointer ("IndustryId" → industry), not a primary identifier of
    /// this table. "OfficeGUID" strips to "office": that is this table's own concept, an
    /// identity. Requires the base to match a known table concept of the member set — a stray
    /// column that merely ends in "id" does not mark the entity as foreign.
    /// </summary>
    private static bool IsForeignKeyTo(string normalizedKey, string ownConcept,
        HashSet<string> tableConcepts)
    {
        // Longest suffix first, so "officeguid" strips "guid" to "office" rather than "id" to
        // "officegu". Only the first matching suffix is judged; shorter ones are never retried.
        foreach (var suffix in KeySuffixes.OrderByDescending(s => s.Length))
        {
            if (!normalizedKey.EndsWith(suffix, StringComparison.Ordinal)
                || normalizedKey.Length <= suffix.Length) continue;
            var baseConcept = normalizedKey[..^suffix.Length];
            // A base under three characters, such as "ab" from "abid", never counts as a
            // reference. This keeps short stems from matching many table concepts by prefix.
            if (baseConcept.Length < 3) return false;
            // For own concept "npadetail", key "npaid" strips to "npa", which the concept starts
            // with, so it reads as an own compound identity, not a pointer.
            if (baseConcept == ownConcept || ownConcept.StartsWith(baseConcept, StringComparison.Ordinal))
                return false; // own concept / own compound — identity, not a pointer
            // Foreign reference requires the pointed-to concept to EXIST as a table concept —
            // not merely be a substring of these column names.
            return tableConcepts.Any(c => c != ownConcept
                && !ownConcept.StartsWith(c, StringComparison.Ordinal) // never foreign to own compound
                && (c == baseConcept // column named exactly after the concept (indid → ind)
                    // table named with a prefix but no suffix (header_ind → ind)
                    || baseConcept.StartsWith(c, StringComparison.Ordinal)
                    // table name ending in the concept still reads the column as a pointer
                    || c.EndsWith(baseConcept, StringComparison.Ordinal)));
        }
        return false;
    }

    /// <summary>
    /// Rank candidate identity keys: for a "bank_npa_detail" concept, "NPADetailID"
    /// (concept + Id) is a better primary key than an internal key column. The best three are kept.
    /// </summary>
    private static List<string> ProposeIdentityKeys(List<string> ownKeys, string ownConcept)
    {
        static int Score(string normalizedKey, string ownConcept)
        {
            // Guid is the canonical key form — it outranks even a concept-named Id.
            if (normalizedKey.EndsWith("guid", StringComparison.Ordinal)) return 0;
            // The concept must appear whole inside the key. An abbreviated form such as "npaid"
            // for "npadetail" falls through to the generic ranks.
            var mentionsConcept = normalizedKey.Contains(ownConcept, StringComparison.Ordinal);
            var numberish = normalizedKey.EndsWith("no", StringComparison.Ordinal)
                         || normalizedKey.EndsWith("number", StringComparison.Ordinal)
                         || normalizedKey.EndsWith("num", StringComparison.Ordinal);
            var keyish = normalizedKey.EndsWith("id", StringComparison.Ordinal)
                      || normalizedKey.EndsWith("key", StringComparison.Ordinal);
            // For concept "npadetail", ranks run "npadetailguid" 0, "npadetailno" 1,
            // "npadetailcode" 2, "npadetailid" 3, "rowid" 4, and any other key 9. Ties sort
            // ordinally.
            if (mentionsConcept && numberish) return 1;      // NPANumber — INSTITUTIONAL number
            if (mentionsConcept && normalizedKey.EndsWith("code", StringComparison.Ordinal)) return 2;
            if (mentionsConcept && keyish) return 3;         // NPADetailID
            if (keyish) return 4;
            return 9;                                        // internal key / value code
        }
        return ownKeys
            .OrderBy(k => Score(k, ownConcept))
            .ThenBy(k => k, StringComparer.Ordinal)
            .Take(3)
            .ToList();
    }

    /// <summary>Types are unknown for now (schema JSON carries none) — permissive agreement;
    /// exact values and "unknown" never veto a concept-shaped key.</summary>
    private static bool TypesAgree(string a, string b) =>
        string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static HashSet<(string Model, string Table)> ExistingBindings(OntologyDocument doc) =>
        doc.Entities.SelectMany(e => e.Bindings)
            .Where(b => !b.IsExternal && b.Model is not null && b.Table is not null)
            .Select(b => (Norm(b.Model!), Norm(b.Table!)))
            .ToHashSet();

    /// <summary>
    /// Strips known dimension/fact prefixes and pluralization so "dim_Customer" and "Customers"
    /// group with "Customer". The first matching prefix is removed, then a single trailing "s"
    /// ("dimCustomers" -> "customers" -> "customer").
    /// </summary>
    internal static string NormalizeTable(string name)
    {
        var n = Norm(name);
        // Only the first matching prefix is removed, and only when something remains after it. For
        // example, "dimcustomers" becomes "customers" before the plural step.
        foreach (var prefix in new[] { "dim", "fact", "fct", "tbl", "stg", "vw" })
            if (n.StartsWith(prefix, StringComparison.Ordinal) && n.Length > prefix.Length)
            { n = n[prefix.Length..]; break; }
        // Only one trailing "s" is dropped, and only when the name is longer than three characters
        // and does not end in "ss". "customers" becomes "customer", "address" stays, and "bus"
        // stays.
        if (n.Length > 3 && n.EndsWith("s", StringComparison.Ordinal) && !n.EndsWith("ss", StringComparison.Ordinal))
            n = n[..^1];
        return n;
    }

    /// <summary>
    /// Lower-cases and keeps ASCII letters and digits only. "dim_Customer" becomes "dimcustomer",
    /// and separators and non-ASCII letters vanish, so "Cust_ID" and "CustID" compare equal.
    /// </summary>
    private static string Norm(string s) =>
        new(s.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>First letter upper-cased — the csdl row-name convention ("customer" -> "Customer").</summary>
    private static string Prettify(string normalized) =>
        normalized.Length == 0 ? normalized : char.ToUpperInvariant(normalized[0]) + normalized[1..];

    private sealed record TableRef(string Model, OntologyTableSchema Table);
}
