namespace SemanticScript.Core
{
    /// <summary>
    /// Represents a data type in a DAX or TMDL model context.
    /// </summary>
    public enum DaxDataType
    {
        /// <summary>
        /// Unknown is value 0, so default(DaxDataType) and unset fields read as Unknown.
        /// </summary>
        Unknown,
        Int64,
        Double,
        Decimal,
        String,
        Boolean,
        DateTime
    }
}
