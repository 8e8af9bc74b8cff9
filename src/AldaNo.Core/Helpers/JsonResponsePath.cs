using System.Text.Json;
using System.Text.RegularExpressions;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Where typed records sit in a JSON response, written as a path such as <c>$.data.items[0]</c>.
/// </summary>
public static class JsonResponsePath
{
    /// <summary>One bracketed step of a response path — a property, or an array index.</summary>
    public readonly record struct Step(string? Field, int? Index);

    private static readonly Regex IndexSuffix = new(@"\[(\d+)\]", RegexOptions.Compiled);

    /// <summary>
    /// Parses paths such as <c>Results</c>, <c>$.data.items[0]</c>
    /// or <c>$[0]</c> into steps. A leading <c>$</c> is optional, so <c>a.b[0].c</c> and
    /// <c>a[0].b[1]</c> both parse as written.
    /// </summary>
    public static IReadOnlyList<Step> Parse(string? path)
    {
        var steps = new List<Step>();
        if (string.IsNullOrWhiteSpace(path)) return steps;

        var rest = path.Trim();
        // A single leading $ is stripped, so "$.a" and ".a" both split into "a", because empty
        // segments are skipped.
        if (rest.StartsWith('$')) rest = rest[1..];

        foreach (var segment in rest.Split('.'))
        {
            var part = segment.Trim();
            // Empty segments from doubled or trailing dots are skipped rather than rejected.
            if (part.Length == 0) continue;

            var bracket = part.IndexOf('[');
            // For example, "items[0][2]" gives the field "items" followed by the indexes 0 and 2.
            var field = bracket < 0 ? part : part[..bracket];
            if (field.Length > 0) steps.Add(new Step(field, null));

            if (bracket > -1)
                foreach (Match m in IndexSuffix.Matches(part[bracket..]))
                    steps.Add(new Step(null, int.Parse(m.Groups[1].Value)));
        }

        return steps;
    }

    /// <summary>Navigates <paramref name="root"/> along <paramref name="path"/>.</summary>
    public static JsonElement Navigate(JsonElement root, string? path)
    {
        var current = root;
        foreach (var step in Parse(path))
        {
            if (step.Field != null)
            {
                // A missing field or a non-object value throws rather than returning an undefined
                // element.
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(step.Field, out var next))
                    throw new InvalidOperationException($"Response path: no field '{step.Field}' at this point in the response.");
                current = next;
            }
            else
            {
                // A non-array, or an index past the end, throws. An index cannot be negative here,
                // since Parse only takes digits.
                if (current.ValueKind != JsonValueKind.Array || step.Index >= current.GetArrayLength())
                    throw new InvalidOperationException($"Response path: no item [{step.Index}] at this point in the response.");
                current = current[step.Index!.Value];
            }
        }
        return current;
    }
}
