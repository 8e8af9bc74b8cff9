namespace AldaNo.Core.Models;

public enum ModelSecurityPrincipalType
{
    User,
    Group,
    Identity = User
}

/// <summary>
/// The two semantic-model permissions that can be granted to a principal.
/// Either or both may be granted per principal.
/// </summary>
[Flags]
public enum ModelSecurityPermission
{
    /// <summary>
    /// Zero is needed so a principal with no grants has a valid value under the flags rules.
    /// </summary>
    None = 0,

    /// <summary>"Build" — create reports on the semantic model.</summary>
    Build = 1,

    /// <summary>"Reshare" — share the semantic model with others.</summary>
    Reshare = 2,
    ReShare = Reshare
}
