// Stands in for CommitGraph of the maker's chart library BelveFen.Blazor.Charts, which can't be had:
// the parameters AldaNo passes; lanes come from the parent links.
using BelveFen.Blazor.Charts.Models;
using BelveFen.Blazor.Charts.Themes;
using Microsoft.AspNetCore.Components;

namespace BelveFen.Blazor.Charts.Components;

/// <summary>
/// Draws commits, newest first, as a graph: one row and one dot per commit, lanes from the parent links,
/// a line from each commit to each of its parents, and the refs, message, author and date beside the dot.
/// </summary>
public partial class CommitGraph : ComponentBase
{
    private const int RowHeight = 24;
    private const int LaneWidth = 14;

    /// <summary>The commits, children before their parents (topological order).</summary>
    [Parameter] public List<CommitNode> Commits { get; set; } = new();

    [Parameter] public ChartTheme Theme { get; set; } = ChartTheme.Light;

    /// <summary>Raised with the commit whose row was clicked.</summary>
    [Parameter] public EventCallback<CommitNode> OnCommitClick { get; set; }

    private sealed record Row(int Index, CommitNode Node, int Lane);
    private sealed record Edge(string Points, int Lane);

    private readonly List<Row> _rows = new();
    private readonly List<Edge> _edges = new();
    private int _textX;
    private string? _selectedId;

    private static int X(int lane) => lane * LaneWidth + LaneWidth / 2;
    private static int Y(int row) => row * RowHeight + RowHeight / 2;

    protected override void OnParametersSet()
    {
        _rows.Clear();
        _edges.Clear();
        // Each lane holds the id of the commit it runs down to, or null when free.
        var lanes = new List<string?>();
        // A first-parent line takes the child's colour, a merge line the colour of the lane it comes down.
        var links = new List<(int Row, int Lane, string Parent, int Via, int Color)>();
        for (var i = 0; i < Commits.Count; i++)
        {
            var node = Commits[i];
            var lane = lanes.IndexOf(node.Id);
            if (lane < 0) lane = FreeLane(lanes);
            for (var j = 0; j < lanes.Count; j++)
                if (lanes[j] == node.Id) lanes[j] = null;
            _rows.Add(new Row(i, node, lane));

            for (var k = 0; k < node.ParentIds.Count; k++)
            {
                var parent = node.ParentIds[k];
                var via = lanes.IndexOf(parent);
                if (via < 0)
                {
                    via = k == 0 ? lane : FreeLane(lanes);
                    lanes[via] = parent;
                }
                links.Add((i, lane, parent, via, k == 0 ? lane : via));
            }
        }

        var rowById = new Dictionary<string, Row>();
        foreach (var row in _rows) rowById.TryAdd(row.Node.Id, row);
        var bottom = Commits.Count * RowHeight;
        foreach (var (rowIndex, lane, parent, via, color) in links)
        {
            var points = new List<(int X, int Y)> { (X(lane), Y(rowIndex)) };
            if (rowById.TryGetValue(parent, out var target))
            {
                if (target.Index > rowIndex + 1)
                {
                    points.Add((X(via), Y(rowIndex + 1)));
                    points.Add((X(via), Y(target.Index - 1)));
                }
                points.Add((X(target.Lane), Y(target.Index)));
            }
            else
            {
                // The parent is not among the commits given (an older page): the line runs off the bottom.
                points.Add((X(via), Math.Min(Y(rowIndex + 1), bottom)));
                points.Add((X(via), bottom));
            }
            _edges.Add(new Edge(string.Join(" ", points.Select(p => $"{p.X},{p.Y}")), color));
        }

        // The lane list has grown to the widest point of the graph.
        _textX = Math.Max(1, lanes.Count) * LaneWidth + 10;
    }

    private static int FreeLane(List<string?> lanes)
    {
        var free = lanes.IndexOf(null);
        if (free >= 0) return free;
        lanes.Add(null);
        return lanes.Count - 1;
    }

    private Task ClickAsync(CommitNode node)
    {
        _selectedId = node.Id;
        return OnCommitClick.InvokeAsync(node);
    }
}
