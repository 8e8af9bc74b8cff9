namespace AldaNo.Core.Helpers;

/// <summary>
/// Whether a table's source can run in DirectQuery; see <see cref="DirectQueryHelper"/>.
/// </summary>
public enum DirectQuerySourceVerdict
{
    Supported,
    Unsupported,
    Unknown
}
