using AldaNo.Core.Models.Ontology;

namespace AldaNo.Core.Helpers;

/// <summary>What one binding's `Model` / `Table` / `KeyColumns` triple amounts to, right now.</summary>
/// <param name="Detail">Which model, table, or column failed — the useful part in plain language.</param>
public record BindingHealth(BindingHealthStatus Status, string Detail);

/// <summary>
/// The binding's live verdict, checked against the schema the caller resolves for
/// its model.
/// </summary>
public static class OntologyBindingHealth
{
    public static BindingHealth Evaluate(
        OntologyBinding binding,
        IReadOnlyCollection<string> memberModels,
        Func<string, OntologySchema?> resolveSchema)
    {
        // External bindings return before any field is checked, so their Model and Table are never
        // looked at.
        if (binding.IsExternal)
            return new(BindingHealthStatus.External,
                $"External — {binding.ExternalSystem ?? "unknown system"}: {binding.Locator ?? "no locator"} (not validated)");
        if (string.IsNullOrWhiteSpace(binding.Model) || string.IsNullOrWhiteSpace(binding.Table))
            return new(BindingHealthStatus.Incomplete, "Pick a model and table (or mark it External).");
        // Membership ignores case. resolveSchema runs only for member models.
        if (!memberModels.Any(m => string.Equals(m, binding.Model, StringComparison.OrdinalIgnoreCase)))
            return new(BindingHealthStatus.ModelNotMember, $"'{binding.Model}' is not a member model of this ontology.");
        var schema = resolveSchema(binding.Model);
        // The resolver returning null is taken to mean the model can't be read, not that it is
        // broken.
        if (schema is null)
            return new(BindingHealthStatus.ModelNotOpen,
                $"'{binding.Model}' couldn't be read (not open, and no readable model file) — can't verify this binding.");
        var table = schema.FindTable(binding.Table);
        if (table is null)
            return new(BindingHealthStatus.TableMissing, $"Table '{binding.Table}' was not found in '{binding.Model}'.");
        // Null KeyColumns means nothing is checked. Each entry is split into its parts, and each
        // missing name is listed once, ignoring case.
        var missingColumns = (binding.KeyColumns ?? [])
            .SelectMany(OntologyKeys.Parts)
            .Where(part => table.FindColumn(part) is null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (missingColumns.Count > 0)
            return new(BindingHealthStatus.ColumnsMissing, $"Column(s) not found in '{binding.Table}': {string.Join(", ", missingColumns)}.");
        // Ok with no key columns gets its own message, so the user sees that nothing past the
        // table was verified.
        return new(BindingHealthStatus.Ok, binding.KeyColumns is { Count: > 0 } ? "Model, table, and key columns all resolve." : "Model and table resolve (no key columns declared).");
    }
}

/// <summary>A binding found for an ontology entity: model, table and key columns.</summary>
public record DiscoveredBinding(string Model, string Table, List<string> KeyColumns);
