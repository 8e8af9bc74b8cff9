using AldaNo.Core.Models;
using AldaNo.Core.Services;

namespace AldaNo.Core.Helpers;

/// <summary>
/// What an XMLA connection depends on from the platform the app runs on.
/// </summary>
public static class XmlaPlatform
{
    /// <summary>
    /// True for an Analysis Services server reached with Windows authentication from macOS or
    /// Linux, where the sign-in goes through a Kerberos ticket the user must hold.
    /// </summary>
    public static bool MayNeedKerberos(ProcessWorkspaceConfig? workspace) =>
        workspace is { WorkspaceType: WorkspaceType.SSAS, AuthType: ProcessWorkspaceAuthType.Windows }
        && !OperatingSystem.IsWindows();

    /// <summary>The explanation shown when such a connection fails.</summary>
    public static string KerberosFailureMessage(ProcessWorkspaceConfig workspace) =>
        $"Windows authentication to '{workspace.ServerUrl}' from {OsInfo.GetPlatform()} uses Kerberos. " +
        "Get a ticket for your domain account first (for example `kinit user@DOMAIN.COM` in a terminal), " +
        "check it with `klist`, then try again.";
}
