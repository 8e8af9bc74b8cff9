/*
 * Draws one relationship link of a Blazor.Diagrams diagram as an SVG group: a curved path between
 * the two port positions, a wider transparent copy for clicking, a cardinality label near each
 * end, and one or two arrows at the middle for the cross-filter direction. Every render reads both
 * port positions from the link model, and the group is drawn only when both exist. A subscription
 * to the link's Changed event queues a new render when those positions appear or move. The curve
 * comes from GenerateSmartCurve, which widens horizontal Bezier control points until sampled
 * points stay clear of the other table nodes. Hover and click go to RelationshipsDiagram's hover
 * notification and to the diagram's selection. A second set of helpers builds axis-aligned
 * polyline routes through horizontal corridors between tables.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Blazor.Diagrams;
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Models.Base;
using AldaNo.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AldaNo.UI.Components.Diagram;

/// <summary>
/// Custom widget for rendering relationship links.
/// Renders as SVG path with cardinality indicators and cross-filter arrows.
/// </summary>
public class RelationshipLinkWidget : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the node collection that is searched for obstacle tables, and is the target of
    /// selection on click; when it is null, routing falls back to fixed curves and clicks do
    /// nothing.
    /// </summary>
    [CascadingParameter]
    public BlazorDiagram Diagram { get; set; } = null!;

    /// <summary>
    /// Supplies the port anchors, the table and column names used for obstacle exclusion and
    /// logging, the cardinalities, the cross-filter direction, and the active and selected flags
    /// that drive the CSS classes.
    /// </summary>
    [Parameter]
    public RelationshipLinkModel Link { get; set; } = null!;

    [Inject]
    private DebugLogService DebugLogService { get; set; } = null!;

    /// <summary>
    /// Subscribes exactly once, pairing with the unsubscribe in Dispose. The positions logged here
    /// are often NULL, because ports can lack a position before their nodes have been measured.
    /// </summary>
    protected override void OnInitialized()
    {
        // Subscribe to link changes to force re-render when ports become available
        Link.Changed += OnLinkChanged;

        var sourcePoint = Link.Source.GetPosition(Link);
        var targetPoint = Link.Target.GetPosition(Link);
        DebugLogService.LogInfo("LinkWidget",
            $"OnInitialized [{Link.FromTable}.{Link.FromColumn}] → [{Link.ToTable}.{Link.ToColumn}]: " +
            $"Source={(sourcePoint == null ? "NULL" : $"({sourcePoint.X:F1},{sourcePoint.Y:F1})")}, " +
            $"Target={(targetPoint == null ? "NULL" : $"({targetPoint.X:F1},{targetPoint.Y:F1})")}");
    }

    /// <summary>
    /// Only logs, and only on the first render, so the initial positions can be compared with those
    /// seen in OnInitialized and OnLinkChanged.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Task.CompletedTask;
            
            // Log positions for debugging
            var sourcePoint = Link.Source.GetPosition(Link);
            var targetPoint = Link.Target.GetPosition(Link);
            DebugLogService.LogInfo("LinkWidget",
                $"OnAfterRender(first) [{Link.FromTable}.{Link.FromColumn}] → [{Link.ToTable}.{Link.ToColumn}]: " +
                $"Source={(sourcePoint == null ? "NULL" : $"({sourcePoint.X:F1},{sourcePoint.Y:F1})")}, " +
                $"Target={(targetPoint == null ? "NULL" : $"({targetPoint.X:F1},{targetPoint.Y:F1})")}");
        }
    }

    /// <summary>
    /// Runs whenever the link model raises Changed, for example when a port gains its position.
    /// This is how a link whose first render drew nothing, because a point was null, later gets
    /// drawn.
    /// </summary>
    private void OnLinkChanged(Model model)
    {
        // Log positions when link changes
        var sourcePoint = Link.Source.GetPosition(Link);
        var targetPoint = Link.Target.GetPosition(Link);
        // Reads the positions freshly so the log shows what the next BuildRenderTree will see.
        DebugLogService.LogInfo("LinkWidget",
            $"OnLinkChanged [{Link.FromTable}.{Link.FromColumn}] → [{Link.ToTable}.{Link.ToColumn}]: " +
            $"Source={(sourcePoint == null ? "NULL" : $"({sourcePoint.X:F1},{sourcePoint.Y:F1})")}, " +
            $"Target={(targetPoint == null ? "NULL" : $"({targetPoint.X:F1},{targetPoint.Y:F1})")}");
        
        // Schedule re-render on the Blazor sync context
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Without this unsubscribe, the link model would keep calling OnLinkChanged on a component
    /// that has left the render tree.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from link changes
        Link.Changed -= OnLinkChanged;
    }

    /// <summary>
    /// Renders by hand with fixed sequence numbers. Each element or attribute keeps the same number
    /// on every render so the diff can match them, which is why the two arrow branches use separate
    /// ranges, 30–33 and 34–42.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        var sourcePoint = GetSourcePoint();
        var targetPoint = GetTargetPoint();

        // If either port has no position yet, only the style block below is emitted. A later
        // Changed event triggers another attempt.
        if (sourcePoint != null && targetPoint != null)
        {
            var pathData = GetPathData(sourcePoint, targetPoint);
            var midPoint = GetMidPoint(sourcePoint, targetPoint);

            builder.OpenElement(0, "g");
            // An active, unselected link gets class "relationship-link" with no extra classes. An
            // inactive one gets "inactive", which the styles turn into a dashed, disabled-colour
            // stroke.
            builder.AddAttribute(1, "class", $"relationship-link {(Link.IsActive ? "" : "inactive")} {(Link.Selected ? "selected" : "")}");
            // Hover is caught on the whole group, so entering the thin path, the hitbox or a label
            // all count as entering the link.
            builder.AddAttribute(2, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseEnter));
            builder.AddAttribute(3, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseLeave));
            
            // Visible link path
            builder.OpenElement(4, "path");
            builder.AddAttribute(5, "d", pathData);
            builder.AddAttribute(6, "class", "link-path");
            builder.AddAttribute(7, "stroke-width", "2");
            builder.AddAttribute(8, "fill", "none");
            builder.CloseElement();
            
            // Whitespace text between SVG elements. It has no visual effect in SVG.
            builder.AddMarkupContent(9, "\r\n\r\n            ");
            
            // Widening path for easier interaction
            builder.OpenElement(10, "path");
            builder.AddAttribute(11, "d", pathData);
            builder.AddAttribute(12, "class", "link-hitbox");
            builder.AddAttribute(13, "stroke-width", "12");
            builder.AddAttribute(14, "fill", "none");
            builder.AddAttribute(15, "stroke", "transparent");
            builder.AddAttribute(16, "style", "cursor: pointer;");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLinkClick));
            builder.CloseElement();

            builder.AddMarkupContent(18, "\r\n\r\n            ");

            // Cardinality at source
            builder.OpenElement(19, "text");
            // Places the label 15px inward from the source end and 8px above it, as
            // GetCardinalityOffset computes.
            builder.AddAttribute(20, "x", sourcePoint.X + GetCardinalityOffset(sourcePoint, targetPoint, true).dx);
            builder.AddAttribute(21, "y", sourcePoint.Y + GetCardinalityOffset(sourcePoint, targetPoint, true).dy);
            builder.AddAttribute(22, "class", "cardinality-text");
            builder.AddContent(23, GetCardinalitySymbol(Link.FromCardinality));
            builder.CloseElement();

            builder.AddMarkupContent(24, "\r\n\r\n            ");

            // Cardinality at target
            builder.OpenElement(25, "text");
            builder.AddAttribute(26, "x", targetPoint.X + GetCardinalityOffset(sourcePoint, targetPoint, false).dx);
            builder.AddAttribute(27, "y", targetPoint.Y + GetCardinalityOffset(sourcePoint, targetPoint, false).dy);
            builder.AddAttribute(28, "class", "cardinality-text");
            builder.AddContent(29, GetCardinalitySymbol(Link.ToCardinality));
            builder.CloseElement();

            // Cross-filter direction arrows
            if (Link.CrossFilterDirection == CrossFilterDirection.Single)
            {
                // Arrow at midpoint pointing towards target
                var angle = GetAngle(sourcePoint, targetPoint);
                builder.OpenElement(30, "polygon");
                builder.AddAttribute(31, "points", "-6,-4 6,0 -6,4");
                builder.AddAttribute(32, "transform", $"translate({midPoint.X}, {midPoint.Y}) rotate({angle})");
                builder.AddAttribute(33, "class", "direction-arrow");
                builder.CloseElement();
            }
            else // Both
            {
                var angle = GetAngle(sourcePoint, targetPoint);
                // Arrow before the midpoint pointing towards target
                builder.OpenElement(34, "polygon");
                builder.AddAttribute(35, "points", "-4,-4 4,0 -4,4");
                // The ±8 shift is applied in diagram x before the rotation, not along the link. On
                // a vertical link the two arrows therefore sit side by side rather than one after
                // the other.
                builder.AddAttribute(36, "transform", $"translate({midPoint.X - 8}, {midPoint.Y}) rotate({angle})");
                builder.AddAttribute(37, "class", "direction-arrow");
                builder.CloseElement();
                
                builder.AddMarkupContent(38, "\r\n                ");
                
                // Arrow after the midpoint pointing towards source
                builder.OpenElement(39, "polygon");
                // This triangle's tip is at (-4,0), so after the same rotation it points back
                // toward the source.
                builder.AddAttribute(40, "points", "4,-4 -4,0 4,4");
                builder.AddAttribute(41, "transform", $"translate({midPoint.X + 8}, {midPoint.Y}) rotate({angle})");
                builder.AddAttribute(42, "class", "direction-arrow");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Emitted on every render, even when no link is drawn, so that the class rules are always
        // present. Colours come from the MudBlazor palette CSS variables.
        builder.AddMarkupContent(43, "<style>\r\n    .relationship-link .link-path {\r\n        stroke: var(--mud-palette-primary);\r\n        transition: stroke 0.2s, stroke-width 0.2s;\r\n        stroke-linejoin: round;\r\n        stroke-linecap: round;\r\n    }\r\n\r\n    .relationship-link.inactive .link-path {\r\n        stroke: var(--mud-palette-text-disabled);\r\n        stroke-dasharray: 5, 5;\r\n    }\r\n\r\n    .relationship-link.selected .link-path {\r\n        stroke: var(--mud-palette-warning);\r\n        stroke-width: 3;\r\n    }\r\n\r\n    .relationship-link:hover .link-path {\r\n        stroke: var(--mud-palette-primary-lighten);\r\n        stroke-width: 3;\r\n    }\r\n\r\n    .relationship-link .cardinality-text {\r\n        fill: var(--mud-palette-text-primary);\r\n        font-size: 12px;\r\n        font-weight: bold;\r\n        text-anchor: middle;\r\n        dominant-baseline: middle;\r\n        pointer-events: none;\r\n    }\r\n\r\n    .relationship-link .direction-arrow {\r\n        fill: var(--mud-palette-primary);\r\n    }\r\n\r\n    .relationship-link.inactive .direction-arrow {\r\n        fill: var(--mud-palette-text-disabled);\r\n    }\r\n\r\n    .relationship-link.selected .direction-arrow {\r\n        fill: var(--mud-palette-warning);\r\n    }\r\n</style>");
    }

    #region Private Methods

    /// <summary>
    /// Logs a warning on every call that returns null, so a link stuck without a port position logs
    /// once per render.
    /// </summary>
    private Point? GetSourcePoint()
    {
        var point = Link.Source.GetPosition(Link);
        if (point == null)
        {
            DebugLogService.LogWarning("LinkWidget",
                $"GetSourcePoint returned NULL for [{Link.FromTable}.{Link.FromColumn}] → [{Link.ToTable}.{Link.ToColumn}]");
        }
        return point;
    }

    private Point? GetTargetPoint()
    {
        var point = Link.Target.GetPosition(Link);
        if (point == null)
        {
            DebugLogService.LogWarning("LinkWidget",
                $"GetTargetPoint returned NULL for [{Link.FromTable}.{Link.FromColumn}] → [{Link.ToTable}.{Link.ToColumn}]");
        }
        return point;
    }

    private string GetPathData(Point source, Point target)
    {
        // Generate a Bezier curve that avoids other tables
        return GenerateSmartCurve(source, target);
    }

    /// <summary>
    /// Generates a Bezier curve with horizontal control points, widening them
    /// until the curve clears the other tables.
    /// </summary>
    private string GenerateSmartCurve(Point source, Point target)
    {
        // With no diagram there are no obstacles to check. A fixed 50px horizontal pull is used,
        // so the curve leaves the source to the right and enters the target from the left whatever
        // their relative positions.
        if (Diagram == null)
        {
            return $"M {source.X} {source.Y} C {source.X + 50} {source.Y}, {target.X - 50} {target.Y}, {target.X} {target.Y}";
        }

        // Get all table nodes except the two being connected
        var excludedTables = new HashSet<string> { Link.FromTable, Link.ToTable };
        // Tables named like either endpoint are excluded because the curve must start and end on
        // them. Nodes without a measured position or size cannot be tested, so they are skipped.
        var obstacles = Diagram.Nodes.OfType<TableNodeModel>()
            .Where(n => n.Position != null && n.Size != null && !excludedTables.Contains(n.TableName))
            .ToList();

        // Calculate horizontal distance
        var horizontalDist = target.X - source.X;
        
        // Preferred control point offset scales with distance, but has minimum 60px
        // Try increasing offsets until we find a clear path
        var offsetMultipliers = new[] { 0.4, 0.7, 1.0, 1.5, 2.0, 3.0 };
        
        // Tries the offsets in increasing order and returns the first curve whose samples clear
        // every obstacle. For source (100,50) and target (400,300), the distance is 300: at 0.4
        // the offset is 120, giving control x 220 and 280; at 1.0 it is 300, giving 400 and 100.
        foreach (var multiplier in offsetMultipliers)
        {
            // The floor of 60 matters when the ends are nearly aligned vertically. With a distance
            // of 0, the first five multipliers all give 60, and only 3.0 (still 60) is tried after
            // them.
            var baseOffset = Math.Max(60, Math.Abs(horizontalDist) * multiplier);
            // Each control point is pushed away from its own end toward the other end's side. When
            // the X values are equal, both comparisons are false and both controls move left.
            var sourceControlX = source.X + (source.X < target.X ? baseOffset : -baseOffset);
            var targetControlX = target.X + (target.X < source.X ? baseOffset : -baseOffset);
            
            // Test if this curve is clear
            if (!CurveIntersectsObstacles(source, target, sourceControlX, targetControlX, obstacles, 50))
            {
                return $"M {source.X} {source.Y} C {sourceControlX} {source.Y}, {targetControlX} {target.Y}, {target.X} {target.Y}";
            }
        }
        
        // Last resort: very large extension
        var largeOffset = Math.Max(200, Math.Abs(horizontalDist) * 4.0);
        var finalSourceX = source.X + (source.X < target.X ? largeOffset : -largeOffset);
        var finalTargetX = target.X + (target.X < source.X ? largeOffset : -largeOffset);
        
        return $"M {source.X} {source.Y} C {finalSourceX} {source.Y}, {finalTargetX} {target.Y}, {target.X} {target.Y}";
    }

    /// <summary>
    /// Tests six points, at t = 0, 0.2, …, 1.0, against rectangles grown by the buffer. Parts of
    /// the curve between samples are not checked, so a thin table can lie between two samples
    /// undetected.
    /// </summary>
    private bool CurveIntersectsObstacles(Point source, Point target, double sourceControlX, double targetControlX, 
        List<TableNodeModel> obstacles, double buffer)
    {
        // Sample the Bezier curve to check for collisions
        const int samples = 5;
        
        for (int i = 0; i <= samples; i++)
        {
            var t = (double)i / samples;
            var point = EvaluateBezier(source, target, sourceControlX, targetControlX, t);
            
            if (PointNearObstacle(point, obstacles, buffer))
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Control point 1 is (c1x, source.Y) and control point 2 is (c2x, target.Y), matching the C
    /// command written by GenerateSmartCurve. That is why Y uses the source and target Y values in
    /// place of separate control Y values.
    /// </summary>
    private Point EvaluateBezier(Point source, Point target, double c1x, double c2x, double t)
    {
        // Cubic Bezier: B(t) = (1-t)³P0 + 3(1-t)²t·P1 + 3(1-t)t²·P2 + t³·P3
        // where P0 = source, P1 = control1, P2 = control2, P3 = target
        
        var u = 1 - t;
        var uu = u * u;
        var uuu = uu * u;
        var tt = t * t;
        var ttt = tt * t;
        
        // For horizontal control points, Y components are the same
        var x = uuu * source.X + 3 * uu * t * c1x + 3 * u * tt * c2x + ttt * target.X;
        // Example: at t = 0.5 every weight of the two middle terms is 0.375 and each end weight is
        // 0.125, so y = 0.5·source.Y + 0.5·target.Y.
        var y = uuu * source.Y + 3 * uu * t * source.Y + 3 * u * tt * target.Y + ttt * target.Y;
        
        return new Point(x, y);
    }

    private bool PointNearObstacle(Point point, List<TableNodeModel> obstacles, double buffer)
    {
        foreach (var obstacle in obstacles)
        {
            // Repeats the null check because this method does not rely on the caller's filter.
            if (obstacle.Position == null || obstacle.Size == null) continue;
            
            var obstacleRect = new
            {
                Left = obstacle.Position.X - buffer,
                Right = obstacle.Position.X + obstacle.Size.Width + buffer,
                Top = obstacle.Position.Y - buffer,
                Bottom = obstacle.Position.Y + obstacle.Size.Height + buffer
            };
            
            // Bounds are inclusive, so a point exactly on the grown edge counts as near.
            if (point.X >= obstacleRect.Left && point.X <= obstacleRect.Right &&
                point.Y >= obstacleRect.Top && point.Y <= obstacleRect.Bottom)
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Picks the corridor closest to the average of the two Y values. For corridors [-110, 450,
    /// 1000] with startY 300 and endY 500, the target is 400 and 450 wins.
    /// </summary>
    private double FindClearCorridorY(double startY, double endY, List<TableNodeModel> obstacles)
    {
        // Get all clear horizontal corridors in the diagram
        var clearCorridors = FindClearCorridors(obstacles, 60);
        
        if (clearCorridors.Count == 0)
        {
            // Fallback: route way above everything
            var minY = obstacles.Min(o => o.Position.Y);
            return minY - 200;
        }
        
        // Find the corridor closest to the midpoint between source and target
        var targetY = (startY + endY) / 2;
        return clearCorridors.OrderBy(c => Math.Abs(c - targetY)).First();
    }

    /// <summary>
    /// Returns Y values for horizontal lines that pass outside every buffered table band: one above
    /// all of them, qualifying gaps between Y-neighbours, and one below all of them. An empty list
    /// comes back only when there are no obstacles.
    /// </summary>
    private List<double> FindClearCorridors(List<TableNodeModel> obstacles, double buffer)
    {
        var corridors = new List<double>();
        
        if (obstacles.Count == 0)
        {
            return corridors; // Empty list means no clear corridor needed
        }
        
        // Sort obstacles by Y position (top to bottom)
        var sortedByY = obstacles
            .OrderBy(o => o.Position.Y - buffer)
            .Select(o => new { Top = o.Position.Y - buffer, Bottom = o.Position.Y + o.Size.Height + buffer })
            .ToList();
        
        // Find gaps between obstacles - these are clear corridors
        // Also consider corridors above all obstacles and below all obstacles
        
        // Corridor above all obstacles
        if (sortedByY.Count > 0)
        {
            // The corridor above uses the first band's top, which is the smallest top after
            // sorting.
            corridors.Add(sortedByY.First().Top - 150); // Well above the topmost obstacle
        }
        
        // Corridors between obstacles
        for (int i = 0; i < sortedByY.Count - 1; i++)
        {
            // With buffer 60, a table at y 100 of height 200 has its band end at 360, and a table
            // at y 600 has its band start at 540. The gap is 180, which is more than 120, so 450
            // is added. Overlapping bands give a negative gap and are skipped.
            var gapTop = sortedByY[i].Bottom;
            var gapBottom = sortedByY[i + 1].Top;
            var gapCenter = (gapTop + gapBottom) / 2;
            
            // Only add if gap is reasonably large (at least 2x buffer)
            if (gapBottom - gapTop > buffer * 2)
            {
                corridors.Add(gapCenter);
            }
        }
        
        // Corridor below all obstacles
        if (sortedByY.Count > 0)
        {
            // Uses the last band in top order, which need not have the largest bottom if a taller
            // table starts higher.
            corridors.Add(sortedByY.Last().Bottom + 150); // Well below the bottommost obstacle
        }
        
        return corridors;
    }

    /// <summary>
    /// Returns corner points for an axis-aligned route. It tries a horizontal-then-vertical elbow,
    /// then a vertical-then-horizontal elbow, then a detour through a corridor, and falls back to a
    /// straight two-point segment.
    /// </summary>
    private List<Point> CalculateOrthogonalPath(Point source, Point target)
    {
        if (Diagram == null)
        {
            return new List<Point> { source, target };
        }
        
        // Get all table nodes except the two being connected
        var excludedTables = new HashSet<string> { Link.FromTable, Link.ToTable };
        var obstacles = Diagram.Nodes.OfType<TableNodeModel>()
            .Where(n => n.Position != null && n.Size != null && !excludedTables.Contains(n.TableName))
            .ToList();
        
        if (obstacles.Count == 0)
        {
            // No obstacles, simple horizontal connection
            return new List<Point> { source, target };
        }
        
        // Try different routing strategies
        var buffer = 80;
        
        // Strategy 1: Try simple horizontal path
        var path = TrySimpleHorizontalPath(source, target, obstacles, buffer);
        if (path != null)
        {
            return path;
        }
        
        // Strategy 2: Try simple vertical path
        path = TrySimpleVerticalPath(source, target, obstacles, buffer);
        if (path != null)
        {
            return path;
        }
        
        // Strategy 3: Try L-shaped routing through clear corridors
        path = RouteLShaped(source, target, obstacles, buffer);
        if (path != null)
        {
            return path;
        }
        
        // Fallback: direct line (may overlap tables, but better than crashing)
        return new List<Point> { source, target };
    }

    /// <summary>
    /// The corner sits at (target.X, source.Y). Both legs must clear every buffered table for the
    /// route to be used; otherwise null tells the caller to try the next strategy.
    /// </summary>
    private List<Point>? TrySimpleHorizontalPath(Point source, Point target, List<TableNodeModel> obstacles, double buffer)
    {
        // Route horizontally at source height, then vertically at target X
        var midPoint = new Point(target.X, source.Y);
        
        if (!SegmentIntersectsObstacles(source, midPoint, obstacles, buffer) &&
            !SegmentIntersectsObstacles(midPoint, target, obstacles, buffer))
        {
            return new List<Point> { source, midPoint, target };
        }
        
        return null;
    }

    /// <summary>
    /// This mirrors the previous method with the corner at (source.X, target.Y).
    /// </summary>
    private List<Point>? TrySimpleVerticalPath(Point source, Point target, List<TableNodeModel> obstacles, double buffer)
    {
        // Route vertically at source X, then horizontally at target height
        var midPoint = new Point(source.X, target.Y);
        
        if (!SegmentIntersectsObstacles(source, midPoint, obstacles, buffer) &&
            !SegmentIntersectsObstacles(midPoint, target, obstacles, buffer))
        {
            return new List<Point> { source, midPoint, target };
        }
        
        return null;
    }

    /// <summary>
    /// Builds a four-point route: straight up or down from the source to the corridor Y, across to
    /// the target X, then to the target. The corridor's own segments are not checked against
    /// obstacles.
    /// </summary>
    private List<Point>? RouteLShaped(Point source, Point target, List<TableNodeModel> obstacles, double buffer)
    {
        // Find clear horizontal corridors above/below obstacles
        var corridors = FindClearCorridors(obstacles, buffer);
        
        if (corridors.Count == 0)
        {
            // No clear corridors, route way above
            var highestY = obstacles.Min(n => n.Position.Y) - 200;
            var segment1 = new Point(source.X, highestY);
            var segment2 = new Point(target.X, highestY);
            return new List<Point> { source, segment1, segment2, target };
        }
        
        // Use the relationship name's hash to pick a corridor
        var hash = Math.Abs((Link.RelationshipName ?? "").GetHashCode());
        var corridorIndex = hash % corridors.Count;
        var corridorY = corridors[corridorIndex];
        
        return new List<Point>
        {
            source,
            new Point(source.X, corridorY),
            new Point(target.X, corridorY),
            target
        };
    }

    /// <summary>
    /// Compares the segment's bounding box with each buffered table rectangle. For horizontal and
    /// vertical segments, like those the elbow routes produce, the box is the segment itself, so
    /// the test is exact. For diagonal segments it can report overlaps the line does not have.
    /// </summary>
    private bool SegmentIntersectsObstacles(Point start, Point end, List<TableNodeModel> obstacles, double buffer)
    {
        // Check if line segment intersects any obstacle
        var minX = Math.Min(start.X, end.X);
        var maxX = Math.Max(start.X, end.X);
        var minY = Math.Min(start.Y, end.Y);
        var maxY = Math.Max(start.Y, end.Y);
        
        foreach (var obstacle in obstacles)
        {
            // Position and Size are used without null checks. The obstacle lists built in this
            // class filter out nodes missing either.
            var obstacleLeft = obstacle.Position.X - buffer;
            var obstacleRight = obstacle.Position.X + obstacle.Size.Width + buffer;
            var obstacleTop = obstacle.Position.Y - buffer;
            var obstacleBottom = obstacle.Position.Y + obstacle.Size.Height + buffer;
            
            // Check if bounding boxes overlap
            if (maxX >= obstacleLeft && minX <= obstacleRight &&
                maxY >= obstacleTop && minY <= obstacleBottom)
            {
                return true;
            }
        }
        
        return false;
    }

    private Point GetMidPoint(Point source, Point target)
    {
        return new Point((source.X + target.X) / 2, (source.Y + target.Y) / 2);
    }

    /// <summary>
    /// Moves each label 15px toward the other end and 8px up. For source x 100 and target x 400,
    /// the midpoint is 250, so the source label gets +15 and the target −15. With equal X values,
    /// both labels get +15.
    /// </summary>
    private (double dx, double dy) GetCardinalityOffset(Point source, Point target, bool isSource)
    {
        var mid = (source.X + target.X) / 2;
        var point = isSource ? source : target;
        
        // Offset cardinality text slightly above the link
        var horizontalOffset = point.X <= mid ? 15 : -15;
        var verticalOffset = -8;
        
        return (horizontalOffset, verticalOffset);
    }

    /// <summary>
    /// Returns degrees because SVG rotate takes degrees. In the y-down screen space, a target
    /// straight below the source gives 90, which turns the +x arrow to point down.
    /// </summary>
    private double GetAngle(Point source, Point target)
    {
        var dx = target.X - source.X;
        var dy = target.Y - source.Y;
        return Math.Atan2(dy, dx) * 180 / Math.PI;
    }

    /// <summary>
    /// Only One maps to "1". Every other cardinality value shows "*".
    /// </summary>
    private string GetCardinalitySymbol(RelationshipCardinality cardinality)
    {
        return cardinality switch
        {
            RelationshipCardinality.One => "1",
            _ => "*"
        };
    }

    /// <summary>
    /// Does nothing when no diagram is cascaded. Selection sets Link.Selected, which the render
    /// uses for the "selected" class.
    /// </summary>
    private void OnLinkClick()
    {
        Diagram?.SelectModel(Link, false);
    }

    private void OnMouseEnter()
    {
        DebugLogService.LogInfo("LinkWidget",
            $"MouseEnter: [{Link.FromTable}.{Link.FromColumn}] → [{Link.ToTable}.{Link.ToColumn}]");
        // Log positions on mouse enter to diagnose floating labels
        var sourcePoint = Link.Source.GetPosition(Link);
        var targetPoint = Link.Target.GetPosition(Link);
        DebugLogService.LogInfo("LinkWidget",
            $"  Source={(sourcePoint == null ? "NULL" : $"({sourcePoint.X:F1},{sourcePoint.Y:F1})")}, " +
            $"Target={(targetPoint == null ? "NULL" : $"({targetPoint.X:F1},{targetPoint.Y:F1})")}");

        // Reports the four endpoint names so the hosting diagram can highlight the related tables
        // and columns. OnMouseLeave sends all nulls to clear the highlight.
        RelationshipsDiagram.NotifyRelationshipHover(
            Link.FromTable, Link.FromColumn,
            Link.ToTable, Link.ToColumn);
    }

    private void OnMouseLeave()
    {
        DebugLogService.LogInfo("LinkWidget",
            $"MouseLeave: [{Link.FromTable}.{Link.FromColumn}] → [{Link.ToTable}.{Link.ToColumn}]");
        // Clear the hover highlight when the cursor moves off the link.
        RelationshipsDiagram.NotifyRelationshipHover(null, null, null, null);
    }

    #endregion
}
