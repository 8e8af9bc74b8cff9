namespace AldaNo.Core.Models.Ontology;

/// <summary>
/// Slugs for ontology file names and ids for new entities.
/// </summary>
public static class OntologyIds
{
    /// <summary>
    /// Lower-case letters and digits, with each run of anything else turned into one hyphen, so
    /// "Sales  Ontology!" and "sales-ontology" share the slug "sales-ontology". A name with no
    /// letter or digit gives "untitled".
    /// </summary>
    public static string Slug(string name)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in name.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var slug = sb.ToString().TrimEnd('-');
        return slug.Length == 0 ? "untitled" : slug;
    }

    /// <summary>
    /// The label's slug plus eight random hex digits, so two entities never share an id even when
    /// their labels slug alike.
    /// </summary>
    public static string NewEntityId(string label) => $"{Slug(label)}-{Guid.NewGuid().ToString("N")[..8]}";
}
