using System.Collections.Generic;
using System.Linq;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Which authentication types a workspace can use.
/// </summary>
public static class WorkspaceAuthRules
{
    /// <summary>
    /// Each list's first entry is the default Coerce falls back to, so the order inside these
    /// arrays matters.
    /// </summary>
    private static readonly ProcessWorkspaceAuthType[] Ssas = { ProcessWorkspaceAuthType.Windows };
    private static readonly ProcessWorkspaceAuthType[] AzureAs =
        { ProcessWorkspaceAuthType.EntraIdMfa, ProcessWorkspaceAuthType.ServicePrincipal };
    private static readonly ProcessWorkspaceAuthType[] Fabric = { ProcessWorkspaceAuthType.EntraIdMfa };

    /// <summary>
    /// Every type other than SSAS and Azure Analysis Services, including a value added to the enum
    /// later, gets the Fabric rules.
    /// </summary>
    public static IReadOnlyList<ProcessWorkspaceAuthType> AllowedFor(WorkspaceType type) => type switch
    {
        WorkspaceType.SSAS => Ssas,
        WorkspaceType.AzureAnalysisServices => AzureAs,
        _ => Fabric,
    };

    /// <summary>
    /// Coerces an auth type to one the workspace supports, returning the workspace's first supported
    /// type when <paramref name="current"/> isn't among them — otherwise <paramref name="current"/>.
    /// </summary>
    public static ProcessWorkspaceAuthType Coerce(WorkspaceType type, ProcessWorkspaceAuthType current)
    {
        IReadOnlyList<ProcessWorkspaceAuthType> allowed = AllowedFor(type);
        // allowed[0] relies on every list holding at least one entry; an empty array here would
        // throw.
        return allowed.Contains(current) ? current : allowed[0];
    }

    /// <summary>
    /// Display label for an auth type.
    /// </summary>
    public static string Label(ProcessWorkspaceAuthType auth) => auth switch
    {
        ProcessWorkspaceAuthType.Windows => "Windows Authentication",
        ProcessWorkspaceAuthType.EntraIdMfa => "Entra ID MFA",
        ProcessWorkspaceAuthType.ServicePrincipal => "Service Principal",
        ProcessWorkspaceAuthType.UsernamePassword => "Username / Password",
        // Falls back to the enum name so an unlisted value stays visible.
        _ => auth.ToString(),
    };
}
