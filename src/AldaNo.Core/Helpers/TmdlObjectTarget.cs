/*
 * Pairs a resolved model object with its kind, owning table and name, and derives display text
 * from them. Calculated columns get their own label, and objects other than tables append their
 * table name, as in "Measure · Sales".
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

public sealed record TmdlObjectTarget(
    TmdlObjectKind Kind,
    object TomObject,
    Table Table,
    string Name)
{
    public bool IsTable => Kind is TmdlObjectKind.Table or TmdlObjectKind.CalculatedTable;

    public string KindLabel => Kind switch
    {
        TmdlObjectKind.CalculatedTable => "Calculated table",
        TmdlObjectKind.Column when TomObject is CalculatedColumn => "Calculated column",
        _ => Kind.ToString(),
    };

    public string Description => IsTable
        ? KindLabel
        : $"{KindLabel} · {Table.Name}";
}
