using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Maps a build version onto its release channel, and a channel onto its update-feed segment.
/// </summary>
public static class ReleaseChannels
{
    /// <summary>
    /// Resolves the channel a version belongs to: no pre-release part is production, a <c>preview*</c>
    /// pre-release part is preview, anything else is beta.
    /// </summary>
    public static ReleaseChannel FromVersion(string version)
    {
        // Null, empty or blank versions fall to beta, so an unreadable version is never published
        // as production.
        if (string.IsNullOrWhiteSpace(version))
        {
            return ReleaseChannel.Beta;
        }

        var plus = version.IndexOf('+');
        if (plus >= 0)
        {
            // Build metadata after '+' may itself contain a hyphen; cutting it first keeps
            // "1.2.0+build-7" in production.
            version = version[..plus];
        }

        var hyphen = version.IndexOf('-');
        if (hyphen < 0)
        {
            return ReleaseChannel.Production;
        }

        // Only the text after the first hyphen is checked, so "1.0.0-Preview.3" is preview and
        // "1.0.0-rc.1" is beta.
        return version[(hyphen + 1)..].StartsWith("preview", StringComparison.OrdinalIgnoreCase)
            ? ReleaseChannel.Preview
            : ReleaseChannel.Beta;
    }

    /// <summary>The update-feed folder a channel is published under.</summary>
    public static string FeedSegment(ReleaseChannel channel) => channel switch
    {
        ReleaseChannel.Production => "production",
        ReleaseChannel.Preview => "preview",
        _ => "beta",
    };
}
