/*
 * Identifies one diagram item by its kind plus the string fields that kind uses, with every other
 * field left null. Tables fill Table; columns, measures and hierarchies add Name; levels also add
 * Hierarchy; relationships fill only Id. Because it is a record, two references built from the
 * same arguments compare equal.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record ItemRef
{
    public ItemKind Kind { get; init; }
    public string? Table { get; init; }
    public string? Name { get; init; }
    public string? Hierarchy { get; init; }
    public string? Id { get; init; }

    public static ItemRef ForTable(string table) => new() { Kind = ItemKind.Table, Table = table };
    public static ItemRef ForColumn(string table, string name) => new() { Kind = ItemKind.Column, Table = table, Name = name };
    public static ItemRef ForMeasure(string table, string name) => new() { Kind = ItemKind.Measure, Table = table, Name = name };
    public static ItemRef ForHierarchy(string table, string name) => new() { Kind = ItemKind.Hierarchy, Table = table, Name = name };
    /// <summary>
    /// Levels are the only kind that needs three parts, since a level name is given within its
    /// hierarchy.
    /// </summary>
    public static ItemRef ForLevel(string table, string hierarchy, string name) => new() { Kind = ItemKind.Level, Table = table, Hierarchy = hierarchy, Name = name };
    public static ItemRef ForRelationship(string id) => new() { Kind = ItemKind.Relationship, Id = id };
}
