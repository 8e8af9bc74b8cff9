using Microsoft.AspNetCore.Components;

namespace AldaNo.UI.Components;

public partial class MaturityBadge : ComponentBase
{
    /// <summary>
    /// How proven the feature area is: "Preview" (in development) or "Beta" (shipped,
    /// unproven).
    /// </summary>
    [Parameter] public string Level { get; set; } = "Preview";

    /// <summary>Optional extra detail for the tooltip.</summary>
    [Parameter] public string? Detail { get; set; }

    /// <summary>
    /// Only "Beta", in any casing, selects beta; null, empty or any other text falls back to
    /// Preview.
    /// </summary>
    private bool IsBeta => string.Equals(Level, "Beta", StringComparison.OrdinalIgnoreCase);
    private string _levelClass => IsBeta ? "beta" : "preview";
    private string _label => IsBeta ? "Beta" : "Preview";
    /// <summary>
    /// A blank Detail adds nothing, so the tooltip never ends in a stray space.
    /// </summary>
    private string _tooltip =>
        (IsBeta
            ? "Beta — shipped but not fully proven; use with care."
            : "Preview — in development and not yet verified. May be incomplete.")
        + (string.IsNullOrWhiteSpace(Detail) ? "" : " " + Detail);
}
