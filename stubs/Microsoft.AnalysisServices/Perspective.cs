// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>A named subset of the model's tables, columns, measures and hierarchies.</summary>
public class Perspective : NamedMetadataObject
{
    public Perspective() => PerspectiveTables = new PerspectiveTableCollection(this);

    public PerspectiveTableCollection PerspectiveTables { get; }
}

public sealed class PerspectiveCollection : NamedMetadataObjectCollection<Perspective>
{
    internal PerspectiveCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>A table in a perspective, named after it, with the members of it that are included.</summary>
public class PerspectiveTable : NamedMetadataObject
{
    public PerspectiveTable()
    {
        PerspectiveColumns = new PerspectiveColumnCollection(this);
        PerspectiveMeasures = new PerspectiveMeasureCollection(this);
        PerspectiveHierarchies = new PerspectiveHierarchyCollection(this);
    }

    public Table? Table { get; set; }
    public PerspectiveColumnCollection PerspectiveColumns { get; }
    public PerspectiveMeasureCollection PerspectiveMeasures { get; }
    public PerspectiveHierarchyCollection PerspectiveHierarchies { get; }
}

public sealed class PerspectiveTableCollection : NamedMetadataObjectCollection<PerspectiveTable>
{
    internal PerspectiveTableCollection(MetadataObject owner) : base(owner) { }
}

public class PerspectiveColumn : NamedMetadataObject
{
    public Column? Column { get; set; }
}

public sealed class PerspectiveColumnCollection : NamedMetadataObjectCollection<PerspectiveColumn>
{
    internal PerspectiveColumnCollection(MetadataObject owner) : base(owner) { }
}

public class PerspectiveMeasure : NamedMetadataObject
{
    public Measure? Measure { get; set; }
}

public sealed class PerspectiveMeasureCollection : NamedMetadataObjectCollection<PerspectiveMeasure>
{
    internal PerspectiveMeasureCollection(MetadataObject owner) : base(owner) { }
}

public class PerspectiveHierarchy : NamedMetadataObject
{
    public Hierarchy? Hierarchy { get; set; }
}

public sealed class PerspectiveHierarchyCollection : NamedMetadataObjectCollection<PerspectiveHierarchy>
{
    internal PerspectiveHierarchyCollection(MetadataObject owner) : base(owner) { }
}
