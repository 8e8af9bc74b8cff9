/*
 * Edits a project's model permissions for each principal. They are kept in a ModelSecuritySet,
 * read by GetAssignments and written by SaveAssignments. A principal is named by an identifier
 * together with a principal type, and its permissions are set for each environment id.
 */
using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

public interface IModelSecurityService
{
    /// <summary>
    /// Returns the project's security-assignment store.</summary>
    ModelSecuritySet GetAssignments(OpenModelState model);

    /// <summary>Saves the project's security-assignment store.</summary>
    void SaveAssignments(OpenModelState model, ModelSecuritySet set);

    ModelSecurityAssignment AddAssignment(
        OpenModelState model,
        string identifier,
        ModelSecurityPrincipalType principalType);

    void RemoveAssignment(
        OpenModelState model,
        string identifier,
        ModelSecurityPrincipalType principalType);

    /// <summary>
    /// ModelSecurityPermission is a flags enum, so a caller may pass Build | Reshare to change both
    /// in one call.
    /// </summary>
    void SetPermission(
        OpenModelState model,
        string identifier,
        ModelSecurityPrincipalType principalType,
        Guid environmentId,
        ModelSecurityPermission permission,
        bool granted);

    void GrantInEnvironment(
        OpenModelState model,
        string identifier,
        ModelSecurityPrincipalType principalType,
        Guid environmentId,
        ModelSecurityPermission permission);

    void RevokeInEnvironment(
        OpenModelState model,
        string identifier,
        ModelSecurityPrincipalType principalType,
        Guid environmentId,
        ModelSecurityPermission permission);
}
