using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Unions security-role membership between two model copies by member name, without ever removing a
/// member.
/// </summary>
public static class RoleMemberSync
{
    /// <summary>Outcome of a union.</summary>
    public sealed record SyncResult(int MembersAdded, int RolesTouched, IReadOnlyList<string> RolesMissingRemotely);

    /// <summary>
    /// Adds every local member name that the remote copy's matching role does not already hold. Existing
    /// remote members are left untouched. The identity provider is copied from the local external member;
    /// when it has none, <c>AzureAD</c> is written.
    /// </summary>
    public static SyncResult Apply(Model local, Model target)
    {
        var membersAdded = 0;
        var rolesTouched = 0;
        var missing = new List<string>();

        foreach (var role in local.Roles)
        {
            if (role.Members.Count == 0)
            {
                continue;
            }

            // A local role with members but no remote match is reported rather than created.
            var remote = target.Roles.Find(role.Name);
            if (remote is null)
            {
                missing.Add(role.Name);
                continue;
            }

            // Name is the fallback when MemberName is null, so members are matched by MemberName
            // whenever it is set.
            static string MemberName(ModelRoleMember m) => m.MemberName ?? m.Name;

            var present = new HashSet<string>(remote.Members.Select(MemberName), StringComparer.OrdinalIgnoreCase);
            var added = 0;

            foreach (var member in role.Members)
            {
                var name = MemberName(member);
                // Recording each added name also stops a local duplicate from being added twice.
                if (string.IsNullOrWhiteSpace(name) || present.Contains(name))
                {
                    continue;
                }

                // Fresh member objects are built rather than reusing the local ones, carrying only
                // name and provider.
                remote.Members.Add(member is ExternalModelRoleMember external
                    ? new ExternalModelRoleMember { MemberName = name, IdentityProvider = external.IdentityProvider ?? "AzureAD" }
                    : new WindowsModelRoleMember { MemberName = name });

                present.Add(name);
                added++;
            }

            // Roles where every member was already present are not counted as touched.
            if (added > 0)
            {
                membersAdded += added;
                rolesTouched++;
            }
        }

        return new SyncResult(membersAdded, rolesTouched, missing);
    }

    /// <summary>
    /// Role name to the number of local members the target copy lacks, for roles that carry any local
    /// membership.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Missing(Model local, Model target)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var role in local.Roles)
        {
            // Duplicate local names count once, so two entries "a" and "A" missing remotely give
            // 1, not 2.
            var names = role.Members
                .Select(m => m.MemberName ?? m.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (names.Count == 0)
            {
                continue;
            }

            var remote = target.Roles.Find(role.Name);
            // A role absent from the target reports all its distinct local members as missing.
            var present = remote is null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(remote.Members.Select(m => m.MemberName ?? m.Name), StringComparer.OrdinalIgnoreCase);
            var missing = names.Count(n => !present.Contains(n));

            if (missing > 0)
            {
                // Keys ignore case; two local roles whose names differ only by case end up in one
                // entry.
                result[role.Name] = missing;
            }
        }

        return result;
    }

    /// <summary>A one-line breakdown of a model's role members, for logging.</summary>
    public static string Describe(Model model)
    {
        var parts = model.Roles
            .Where(r => r.Members.Count > 0)
            .Select(r =>
            {
                var entra = r.Members.Count(m => m is ExternalModelRoleMember);
                var providers = string.Join("/", r.Members.OfType<ExternalModelRoleMember>()
                    .Select(m => m.IdentityProvider ?? "(none)")
                    .Distinct());
                // Every member that is not external is counted as Windows.
                var windows = r.Members.Count - entra;

                return $"'{r.Name}': {r.Members.Count} member(s)"
                    + (entra > 0 ? $", {entra} Entra ({providers})" : "")
                    + (windows > 0 ? $", {windows} Windows" : "");
            })
            .ToList();

        // Roles with no members are left out of the line.
        return parts.Count == 0 ? "(no role members)" : string.Join("; ", parts);
    }

    /// <summary>True when the model has at least one role that carries members.</summary>
    public static bool HasMembers(Model model) => model.Roles.Any(r => r.Members.Count > 0);

    /// <summary>Outcome of a verbatim mirror.</summary>
    public sealed record MirrorResult(int MembersSet, int RolesTouched);

    /// <summary>
    /// Replaces each target role's membership with the source role's, copying every member verbatim.
    /// Target roles the source lacks are left untouched.
    /// </summary>
    public static MirrorResult Mirror(Model source, Model target)
    {
        var membersSet = 0;
        var rolesTouched = 0;

        foreach (var role in target.Roles)
        {
            var origin = source.Roles.Find(role.Name);
            if (origin is null)
            {
                continue;
            }

            // Clearing first makes the target match the source exactly, dropping members the
            // source lacks.
            role.Members.Clear();
            foreach (var member in origin.Members)
            {
                var name = member.MemberName ?? member.Name;
                // Blank-named source members are skipped, so a role can end up with fewer members
                // than its source.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                role.Members.Add(member is ExternalModelRoleMember external
                    ? new ExternalModelRoleMember { MemberName = name, IdentityProvider = external.IdentityProvider ?? "AzureAD" }
                    : new WindowsModelRoleMember { MemberName = name });

                membersSet++;
            }

            // Counted once the names match, even when the source role has no members and the
            // target is left empty.
            rolesTouched++;
        }

        return new MirrorResult(membersSet, rolesTouched);
    }
}
