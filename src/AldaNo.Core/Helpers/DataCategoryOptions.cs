namespace AldaNo.Core.Helpers;

/// <summary>
/// Picker options for a column/field's Power BI data category — what Power BI uses to know
/// how to display a field (an <c>ImageUrl</c> column renders as an image, a <c>WebUrl</c> one
/// as a link, geo categories enable map visuals). Names match TOM's data category strings,
/// so a value picked here writes straight back with no translation table; "Uncategorized"
/// (empty) is the default.
/// </summary>
public sealed record DataCategoryOption(string Value, string Label);

public static class DataCategoryOptions
{
    /// <summary>
    /// The empty value is the "Uncategorized" default and stays first in the picker.
    /// </summary>
    private static readonly DataCategoryOption[] PowerBi =
    [
        new(string.Empty, "Uncategorized"),
        new("Address", "Address"),
        new("Barcode", "Barcode"),
        new("City", "City"),
        new("Continent", "Continent"),
        new("Country", "Country"),
        new("County", "County"),
        new("ImageUrl", "Image URL"),
        new("Latitude", "Latitude"),
        new("Longitude", "Longitude"),
        new("Place", "Place"),
        new("PostalCode", "Postal Code"),
        new("StateOrProvince", "State or Province"),
        new("WebUrl", "Web URL"),
    ];

    private static readonly DataCategoryOption[] AnalysisServices =
    [
        new("Image", "Image (Analysis Services)"),
        new("Organization", "Organization (Analysis Services)"),
    ];

    /// <summary>
    /// The picker's option list for <paramref name="current"/>. A value that isn't in this
    /// list (a custom/unrecognized category string) is appended rather than dropped — picking
    /// some other value later still overwrites it, but its own row doesn't silently blank in
    /// the grid.
    /// </summary>
    public static IReadOnlyList<DataCategoryOption> For(string? current)
    {
        // A fresh list is built on each call, so appending a custom entry never touches the shared
        // arrays.
        var options = PowerBi.Concat(AnalysisServices).ToList();
        // Find trims and ignores case, so "city " matches City and adds no custom row. The custom
        // row keeps the text as given.
        if (!string.IsNullOrWhiteSpace(current) && Find(current) == null)
            options.Add(new DataCategoryOption(current!, $"{current} (custom)"));
        return options;
    }

    /// <summary>
    /// The option value <paramref name="current"/> maps to — <see cref="string.Empty"/> for a
    /// blank value, and the value itself when it is unrecognized (matching the custom option
    /// <see cref="For"/> appends).
    /// </summary>
    public static string Selected(string? current) =>
        string.IsNullOrWhiteSpace(current) ? string.Empty : (Find(current)?.Value ?? current);

    /// <summary>
    /// Skipping the zero-length value means a blank never matches here. Selected returns the
    /// canonical casing, so "weburl" maps to "WebUrl".
    /// </summary>
    private static DataCategoryOption? Find(string value) =>
        PowerBi.Concat(AnalysisServices).FirstOrDefault(o =>
            o.Value.Length > 0 && string.Equals(o.Value, value.Trim(), StringComparison.OrdinalIgnoreCase));
}
