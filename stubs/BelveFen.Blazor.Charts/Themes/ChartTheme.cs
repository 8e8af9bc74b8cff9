// Stands in for ChartTheme of the maker's chart library BelveFen.Blazor.Charts, which can't be had:
// the two themes AldaNo picks from.
namespace BelveFen.Blazor.Charts.Themes;

/// <summary>Colours a chart draws with.</summary>
public sealed class ChartTheme
{
    public static readonly ChartTheme Dark = new("#d4d4d4", "#8a8a8a", "#2a2d2e",
        ["#4fc1ff", "#c586c0", "#4ec9b0", "#dcdcaa", "#ce9178", "#f48771"]);

    public static readonly ChartTheme Light = new("#1e1e1e", "#6a6a6a", "#e8eef7",
        ["#0066b8", "#a31515", "#098658", "#795e26", "#af00db", "#d16969"]);

    private ChartTheme(string text, string mutedText, string selection, string[] lanes)
    {
        Text = text;
        MutedText = mutedText;
        Selection = selection;
        Lanes = lanes;
    }

    public string Text { get; }
    public string MutedText { get; }
    public string Selection { get; }

    /// <summary>Lane colours, used in turn.</summary>
    public IReadOnlyList<string> Lanes { get; }

    public string LaneColor(int lane) => Lanes[lane % Lanes.Count];
}
