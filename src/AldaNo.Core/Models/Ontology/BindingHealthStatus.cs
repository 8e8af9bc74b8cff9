namespace AldaNo.Core.Models.Ontology;

/// <summary>
/// The verdict on one ontology binding. Healthy, Missing and Hollowed are the names the health
/// summary reads for Ok, TableMissing (the table is gone) and ColumnsMissing (the table is there
/// but its key columns are not).
/// </summary>
public enum BindingHealthStatus
{
    Ok,
    TableMissing,
    ColumnsMissing,
    Incomplete,
    External,
    ModelNotOpen,
    ModelNotMember,

    Healthy = Ok,
    Missing = TableMissing,
    Hollowed = ColumnsMissing
}
