namespace AldaNo.Core.Connectors
{
    /// <summary>
    /// Quotes identifiers for generated SQL. Values come from table/column metadata (and file-derived
    /// staging names) and are doubled-delimiter escaped so a "]" or "\"" in a name can't terminate the
    /// identifier early.
    /// </summary>
    public static class SqlIdentifier
    {
        /// <summary>
        /// Doubling the closing bracket keeps it inside the name, so "a]b" becomes "[a]]b]"; an
        /// opening bracket needs no escape.
        /// </summary>
        public static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

        /// <summary>
        /// Same rule for double quotes: a"b becomes "a""b".
        /// </summary>
        public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
