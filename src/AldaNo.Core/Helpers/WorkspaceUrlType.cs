using System;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Detects a connection-target type from its URL scheme, and validates it against the user's own
/// pick of what the URL says it is.
/// </summary>
public static class WorkspaceUrlType
{
    /// <summary>
    /// Which type a URL names, or <c>null</c> when it names none of them — an empty or SQL Server
    /// URL leaves the selection alone, because there is no claim to check.
    /// </summary>
    public static WorkspaceType? FromUrl(string? url)
    {
        // A null URL is treated as empty, which matches no scheme and yields null.
        string u = url?.Trim() ?? "";
        if (u.StartsWith("powerbi://", StringComparison.OrdinalIgnoreCase))
            return WorkspaceType.Fabric;
        if (u.StartsWith("asazure://", StringComparison.OrdinalIgnoreCase))
            return WorkspaceType.AzureAnalysisServices;
        return null;
    }

    /// <summary>
    /// The type the URL says the server is, when the user's pick says otherwise; <c>null</c> when
    /// they agree or the URL settles nothing.
    /// </summary>
    public static WorkspaceType? Mismatch(WorkspaceType chosen, string? url)
    {
        WorkspaceType? named = FromUrl(url);
        // A URL that names no type never counts as a mismatch, whatever the user picked.
        return named is { } n && n != chosen ? n : null;
    }

    /// <summary>
    /// The human name a type is shown under.
    /// </summary>
    public static string DisplayName(WorkspaceType type) => type switch
    {
        WorkspaceType.Fabric => "Microsoft Fabric / Power BI Premium",
        WorkspaceType.AzureAnalysisServices => "Azure Analysis Services",
        WorkspaceType.SSAS => "SQL Server Analysis Services",
        _ => type.ToString(),
    };
}
