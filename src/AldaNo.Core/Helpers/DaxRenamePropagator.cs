using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Explicit-rename propagation. When the user renames one measure or column, the consumers of
/// that object still DAX-reference its OLD name. This sweeps every consumer and rewrites those references
/// through <see cref="DaxReferenceRewriter"/>, which handles qualified vs. unqualified column
/// references, brackets and table boundaries. This is a layer ABOVE the rewriter: the per-consumer sweep below
/// preserves the object structure while changing only expression text; it never resolves an id.
/// </summary>
/// <remarks>
/// There are two distinct operations by design:
/// - <see cref="AnalyzeMeasureRename"/> / <see cref="AnalyzeColumnRename"/> PREVIEW the cascade and mutate
///   nothing. They report what would be rewritten, and whether anything is ambiguous.
/// - <see cref="PropagateMeasureRename"/> / <see cref="PropagateColumnRename"/> APPLY it.
///
/// Ambiguous references are never blindly rewritten: they are left untouched and counted, because a wrong
/// rewrite silently changes the meaning of a calculation.
/// </remarks>
public static class DaxRenamePropagator
{
    /// <summary>
    /// The result of a propagation (or the preview of one). <paramref name="UpdatedObjects"/> is the
    /// NON-PARAMETERISED description of each rewritten consumer - measure, calculated column,
    /// calculated-table partition, detail-rows, KPI, calculation-item or role-filter names only, never a
    /// DAX expression, a measure's DEFINITION, or a literal value (a DAX string literal can hold credentials
    /// or customer identifiers).
    /// </summary>
    public sealed record PropagationResult(
        IReadOnlyList<string> UpdatedObjects,
        int TotalRewritten,
        int TotalSkippedAmbiguous);

    // ---------------------------------------------------------------- measure rename

    /// <summary>
    /// Preview the rewrite for renaming measure <paramref name="oldName"/> to <paramref name="newName"/>.
    /// Does not modify the model.
    /// </summary>
    public static PropagationResult AnalyzeMeasureRename(Model model, string oldName, string newName)
        => Sweep(model, MeasureRewriter(model, oldName, newName), apply: false);

    /// <summary>
    /// Rewrite every consumer's <c>[oldName]</c> to <c>[newName]</c> in place.
    /// </summary>
    public static PropagationResult PropagateMeasureRename(Model model, string oldName, string newName)
        => Sweep(model, MeasureRewriter(model, oldName, newName), apply: true);

    // ---------------------------------------------------------------- column rename

    /// <summary>
    /// Preview the rewrite for renaming column <c>[<paramref name="tableName"/>].[<paramref name="oldName"/>]</c>
    /// to <c>[<paramref name="tableName"/>].[<paramref name="newName"/>]</c>. Does not modify the model.
    /// </summary>
    public static PropagationResult AnalyzeColumnRename(Model model, string tableName, string oldName, string newName)
        => Sweep(model, expr => DaxReferenceRewriter.RewriteColumnReferences(expr, tableName, oldName, newName), apply: false);

    /// <summary>Rewrite every consumer's reference to column <c>[tableName].[oldName]</c> to <c>[tableName].[newName]</c> in place.</summary>
    public static PropagationResult PropagateColumnRename(Model model, string tableName, string oldName, string newName)
        => Sweep(model, expr => DaxReferenceRewriter.RewriteColumnReferences(expr, tableName, oldName, newName), apply: true);

    // ---------------------------------------------------------------- the rewriter shared by both renames

    private static Func<string, DaxReferenceRewriter.RewriteResult> MeasureRewriter(Model model, string oldName, string newName)
        => expr => DaxReferenceRewriter.RewriteMeasureReferences(expr, oldName, newName,
            ownerTable => model.Tables.FirstOrDefault(t => string.Equals(t.Name, ownerTable, StringComparison.OrdinalIgnoreCase))
                          ?.Columns.Any(c => string.Equals(c.Name, oldName, StringComparison.OrdinalIgnoreCase)) == true);

    // ---------------------------------------------------------------- the one sweep

    /// <summary>
    /// Walk every writeable expression-bearing consumer of the model, hand each expression to
    /// <paramref name="rewrite"/>, and - when <paramref name="apply"/> is true - write the result back.
    /// </summary>
    private static PropagationResult Sweep(Model model, Func<string, DaxReferenceRewriter.RewriteResult> rewrite, bool apply)
    {
        // Each list entry describes one consumer site that changed, so a measure with both its
        // expression and its KPI target rewritten appears twice.
        var updated = new List<string>();
        var rewritten = 0;
        var skipped = 0;

        // One visit per consumer SITE. Every consumer hands us a setter to write back with, which changes
        // only expression text and never the object's graph shape.
        void Visit(string expression, Action<string> write, string description)
        {
            // Null or empty expressions are skipped without calling the rewriter, so an absent KPI
            // trend or filter adds nothing to any count.
            if (string.IsNullOrEmpty(expression)) return;

            var result = rewrite(expression);
            // Ambiguous references are counted even when nothing else in the expression changed,
            // so the skipped total can be non-zero while the updated list stays empty.
            skipped += result.SkippedAmbiguous;

            // An expression with only ambiguous references is neither written back nor listed.
            if (!result.Changed) return;

            // The preview path still counts and lists exactly what the apply path would, because
            // only this write depends on apply.
            if (apply) write(result.Expression);
            // This adds the number of references rewritten, not the number of expressions: one
            // measure using the old name three times adds 3 here but one entry to the list.
            rewritten += result.Rewritten;
            updated.Add(description);
        }

        foreach (var table in model.Tables)
        {
            // 1. Measures, and every DAX expression a measure owns.
            foreach (var measure in table.Measures)
            {
                // The setter captures the loop variable, which is safe because foreach gives each
                // iteration its own variable and the write runs before the loop moves on.
                Visit(measure.Expression, v => measure.Expression = v, $"Measure [{measure.Name}]");

                // The null check is needed because the expression is read through the definition
                // object, which may be absent.
                if (measure.FormatStringDefinition != null)
                    Visit(measure.FormatStringDefinition.Expression,
                        v => measure.FormatStringDefinition!.Expression = v, $"Format string on [{measure.Name}]");

                if (measure.DetailRowsDefinition != null)
                    Visit(measure.DetailRowsDefinition.Expression,
                        v => measure.DetailRowsDefinition!.Expression = v, $"Detail rows on [{measure.Name}]");

                // A KPI is a child of its measure, and can reference any measure in the model.
                if (measure.KPI != null)
                {
                    // The three KPI expressions are visited separately, so each one that changes
                    // gets its own description.
                    Visit(measure.KPI.StatusExpression, v => measure.KPI!.StatusExpression = v, $"KPI status on [{measure.Name}]");
                    Visit(measure.KPI.TargetExpression, v => measure.KPI!.TargetExpression = v, $"KPI target on [{measure.Name}]");
                    Visit(measure.KPI.TrendExpression, v => measure.KPI!.TrendExpression = v, $"KPI trend on [{measure.Name}]");
                }
            }

            // 2. Calculated columns.
            foreach (var column in table.Columns.OfType<CalculatedColumn>())
                Visit(column.Expression, v => column.Expression = v, $"Calculated column '{table.Name}'[{column.Name}]");

            // 3. Calculated tables - the partition source IS the defining expression.
            foreach (var partition in table.Partitions)
                if (partition.Source is CalculatedPartitionSource cps)
                    Visit(cps.Expression, v => cps.Expression = v, $"Calculated table '{table.Name}'");

            // A table's default detail rows is DAX like any other and can reference the renamed
            // object.
            if (table.DefaultDetailRowsDefinition != null)
                Visit(table.DefaultDetailRowsDefinition.Expression,
                    v => table.DefaultDetailRowsDefinition!.Expression = v, $"Default detail rows on '{table.Name}'");

            // 4. Calculation items - a calculation-group item's Expression is DAX that routinely references
            //    measures. Plus the item's format-string expression, which is itself DAX.
            var calculationGroup = table.CalculationGroup;
            if (calculationGroup != null)
                foreach (var item in calculationGroup.CalculationItems)
                {
                    // Calculation items are named only by item name, without their table, so two
                    // groups with a same-named item give indistinguishable descriptions.
                    Visit(item.Expression, v => item.Expression = v, $"Calculation item '{item.Name}'");

                    if (item.FormatStringDefinition != null)
                        Visit(item.FormatStringDefinition.Expression,
                            v => item.FormatStringDefinition!.Expression = v, $"Format string on calculation item '{item.Name}'");
                }
        }

        // 5. Role row-level security filters.
        foreach (var role in model.Roles)
            foreach (var permission in role.TablePermissions)
            {
                // A table permission with no filter has a null or empty expression and returns
                // early in Visit.
                var expression = permission.FilterExpression;
                Visit(expression, v => permission.FilterExpression = v,
                    $"Role '{role.Name}' filter on '{permission.Table?.Name ?? permission.Name}'");
            }

        // The counts and list reflect one pass over tables in model order, then roles; nothing is
        // deduplicated.
        return new PropagationResult(updated, rewritten, skipped);
    }
}
