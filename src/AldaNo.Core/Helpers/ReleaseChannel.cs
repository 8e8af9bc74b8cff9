namespace AldaNo.Core.Helpers;

/// <summary>
/// The update channel a build belongs to; see <see cref="ReleaseChannels"/>.
/// </summary>
public enum ReleaseChannel
{
    Production,
    Preview,
    Beta
}
