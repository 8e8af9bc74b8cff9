/*
 * A named format string; both values default to empty strings, never null.
 */
namespace AldaNo.Core.Models;

public class FormatLibraryEntry
{
    public string Name { get; set; } = "";
    public string Format { get; set; } = "";
}
