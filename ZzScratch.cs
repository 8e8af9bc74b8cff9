namespace AldaNo.UI.Components.Diagram
{
    public class TableNodeModel : Blazor.Diagrams.Core.Models.NodeModel { }
    public class RelationshipLinkModel : Blazor.Diagrams.Core.Models.LinkModel { public RelationshipLinkModel():base((Blazor.Diagrams.Core.Models.Base.Anchor)null!, (Blazor.Diagrams.Core.Models.Base.Anchor)null!){} }
}
