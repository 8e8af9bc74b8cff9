/*
 * Optional routing tuning values; each stays null unless the caller sets it.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed class RouterOptions
{
    public double? Margin { get; set; }
    public double? Clearance { get; set; }
    public double? BendPenalty { get; set; }
}
