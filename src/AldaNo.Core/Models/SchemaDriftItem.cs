using AldaNo.Core.Models;

namespace AldaNo.Core.Models;

/// <summary>
/// Record equality compares all three fields, so two identical drift items are equal.
/// </summary>
public record SchemaDriftItem(
    string ObjectType,   // "Table", "Column", "Relationship", "Measure"
    string ObjectPath,   // e.g., "FactSales.ProductID"
    DriftDirection Direction
);
