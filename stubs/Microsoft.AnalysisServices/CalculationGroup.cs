// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>The calculation group of a table: calculation items applied over measures.</summary>
public class CalculationGroup : MetadataObject
{
    public CalculationGroup() => CalculationItems = new CalculationItemCollection(this);

    public int Precedence { get; set; }
    public CalculationItemCollection CalculationItems { get; }
}

/// <summary>A calculation item: a DAX expression applied in place of the selected measure.</summary>
public class CalculationItem : NamedMetadataObject
{
    private FormatStringDefinition? formatStringDefinition;

    public string? Expression { get; set; }
    public int Ordinal { get; set; }
    public FormatStringDefinition? FormatStringDefinition { get => formatStringDefinition; set => formatStringDefinition = Adopt(value); }
}

public sealed class CalculationItemCollection : NamedMetadataObjectCollection<CalculationItem>
{
    internal CalculationItemCollection(MetadataObject owner) : base(owner) { }
}
