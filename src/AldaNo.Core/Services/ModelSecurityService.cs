/*
 * Stores a set of security assignments as one JSON string in an annotation on a TOM model, and
 * edits it by read-modify-write. Each mutating method loads the whole set through GetAssignments,
 * changes that copy in memory and writes it back through SaveAssignments, so nothing is cached
 * between calls. Static helpers filter assignments per environment and map permission flags to and
 * from dataset access-right names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services
{
    /// <summary>
    /// Persists the Model Security object set as a single JSON TOM model annotation
    /// (<c>SME_ModelSecurity</c>).
    /// </summary>
    public class ModelSecurityService : Interfaces.IModelSecurityService
    {
        private const string AnnotationName = "SME_ModelSecurity";

        /// <summary>
        /// Case-insensitive property names let differently cased JSON still bind, and the string
        /// enum converter stores enum values by name rather than number.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        private readonly DebugLogService? _debugLog;

        public ModelSecurityService(DebugLogService? debugLog = null)
        {
            _debugLog = debugLog;
        }

        public ModelSecuritySet GetAssignments(OpenModelState model)
        {
            // A null model, null TomModel or null Model all give an empty set without logging
            // anything.
            var tom = model?.TomModel?.Model;
            if (tom == null)
                return new ModelSecuritySet();
            try
            {
                return Read(tom);
            }
            catch (Exception ex)
            {
                // Any exception from Read, such as malformed JSON, is logged and swallowed, and
                // the caller gets an empty set.
                _debugLog?.LogError("ModelSecurity", "Failed to read SME_ModelSecurity annotation: " + ex.Message, ex.ToString());
                return new ModelSecuritySet();
            }
        }

        /// <summary>
        /// Parses the set straight off a TOM <see cref="Microsoft.AnalysisServices.Tabular.Model"/>.
        /// </summary>
        public static ModelSecuritySet Read(Microsoft.AnalysisServices.Tabular.Model tomModel)
        {
            // Read does not catch exceptions itself. A missing annotation, a null value or JSON
            // that deserializes to null (the literal null) each yield an empty set.
            var raw = tomModel?.Annotations.Find(AnnotationName)?.Value;
            if (raw == null)
                return new ModelSecuritySet();
            return JsonSerializer.Deserialize<ModelSecuritySet>(raw, JsonOptions) ?? new ModelSecuritySet();
        }

        /// <summary>Convenience: just the assignments granting <paramref name="permission"/> in a given environment.</summary>
        public static IReadOnlyList<ModelSecurityAssignment> AssignmentsWithPermission(ModelSecuritySet set, Guid environmentId, ModelSecurityPermission permission)
        {
            // HasFlag is true only when every bit of permission is present. An entry of
            // Build|Reshare matches a request for Build, but an entry of Build does not match a
            // request for Build|Reshare. Assignments with no entry for the environment are
            // excluded.
            return set.Assignments.Where(a => a.Environments.TryGetValue(environmentId, out var p) && p.HasFlag(permission)).ToList();
        }

        /// <summary>
        /// Dataset user access right name for <paramref name="permission"/>.
        /// </summary>
        public static string ToDatasetUserAccessRight(ModelSecurityPermission permission)
        {
            // Only the Build and Reshare bits matter. For example, Build|Reshare gives
            // "ReadReshareExplore", and None gives "Read".
            var build = permission.HasFlag(ModelSecurityPermission.Build);
            var reshare = permission.HasFlag(ModelSecurityPermission.Reshare);
            if (build && reshare) return "ReadReshareExplore";
            if (build) return "ReadExplore";
            if (reshare) return "ReadReshare";
            return "Read";
        }

        /// <summary>
        /// Inverse of <see cref="ToDatasetUserAccessRight"/>. Any
        /// unrecognized / absent value is read as <see cref="ModelSecurityPermission.None"/>.
        /// </summary>
        public static ModelSecurityPermission FromDatasetUserAccessRight(string? accessRight)
        {
            if (string.IsNullOrWhiteSpace(accessRight))
                return ModelSecurityPermission.None;
            var p = ModelSecurityPermission.None;
            // Matching is by case-insensitive substring, so "ReadReshareExplore" gives
            // Build|Reshare and "Read" gives None. This restores the Build and Reshare bits
            // produced by ToDatasetUserAccessRight.
            if (accessRight.Contains("Explore", StringComparison.OrdinalIgnoreCase)) p |= ModelSecurityPermission.Build;
            if (accessRight.Contains("Reshare", StringComparison.OrdinalIgnoreCase)) p |= ModelSecurityPermission.Reshare;
            return p;
        }

        public void SaveAssignments(OpenModelState model, ModelSecuritySet set)
        {
            var tom = model?.TomModel?.Model;
            if (tom == null)
            {
                _debugLog?.LogError("ModelSecurity", "Cannot save Model Security: model has no TOM model.", null);
                return;
            }

            // The annotation is looked up before branching so it can be either removed or updated
            // in place.
            var existing = tom.Annotations.Find(AnnotationName);

            // A null or empty set deletes the annotation instead of storing an empty list, so an
            // absent annotation and an empty set read back the same.
            if (set == null || set.Assignments.Count == 0)
            {
                if (existing != null)
                    tom.Annotations.Remove(existing);
                return;
            }

            // The whole set is serialized, replacing the previous content entirely.
            var json = JsonSerializer.Serialize(set, JsonOptions);
            if (existing == null)
            {
                tom.Annotations.Add(new Microsoft.AnalysisServices.Tabular.Annotation { Name = AnnotationName, Value = json });
            }
            else
            {
                existing.Value = json;
            }
        }

        public ModelSecurityAssignment AddAssignment(OpenModelState model, string identifier, ModelSecurityPrincipalType principalType)
        {
            // Adding is idempotent. A match by trimmed, case-insensitive identifier and equal
            // principal type is returned unchanged without saving. New identifiers are trimmed
            // before they are stored.
            var set = GetAssignments(model);
            var existing = Find(set, identifier, principalType);
            if (existing != null)
                return existing;

            var assignment = new ModelSecurityAssignment { Identifier = identifier.Trim(), PrincipalType = principalType };
            set.Assignments.Add(assignment);
            SaveAssignments(model, set);
            return assignment;
        }

        public void RemoveAssignment(OpenModelState model, string identifier, ModelSecurityPrincipalType principalType)
        {
            var set = GetAssignments(model);
            // RemoveAll drops every matching entry, including duplicates, and the set is saved
            // only when something was removed.
            if (set.Assignments.RemoveAll(a => Matches(a, identifier, principalType)) > 0)
                SaveAssignments(model, set);
        }

        public void SetPermission(OpenModelState model, string identifier, ModelSecurityPrincipalType principalType, Guid environmentId, ModelSecurityPermission permission, bool granted)
        {
            var set = GetAssignments(model);
            var assignment = Find(set, identifier, principalType);
            if (assignment == null)
                return;

            // A missing entry leaves current at the enum's default value. For example, current
            // Build plus a granted Reshare gives Build|Reshare. When the result equals None, the
            // environment entry is removed rather than stored.
            assignment.Environments.TryGetValue(environmentId, out var current);
            var next = granted ? (current | permission) : (current & ~permission);
            if (next == ModelSecurityPermission.None)
                assignment.Environments.Remove(environmentId);
            else
                assignment.Environments[environmentId] = next;

            SaveAssignments(model, set);
        }

        public void GrantInEnvironment(OpenModelState model, string identifier, ModelSecurityPrincipalType principalType, Guid environmentId, ModelSecurityPermission permission)
        {
            // The assignment is created first because SetPermission does nothing for an unknown
            // assignment. Each call reads the annotation afresh and may save.
            AddAssignment(model, identifier, principalType);
            SetPermission(model, identifier, principalType, environmentId, permission, true);
        }

        public void RevokeInEnvironment(OpenModelState model, string identifier, ModelSecurityPrincipalType principalType, Guid environmentId, ModelSecurityPermission permission)
        {
            SetPermission(model, identifier, principalType, environmentId, permission, false);
            // Drop the assignment entirely once it no longer has any environment entries at all.
            var set = GetAssignments(model);
            // The set is re-read because SetPermission saved its own copy, and the earlier data
            // would be stale.
            var assignment = Find(set, identifier, principalType);
            if (assignment != null && assignment.Environments.Count == 0)
                RemoveAssignment(model, identifier, principalType);
        }

        private static ModelSecurityAssignment? Find(ModelSecuritySet set, string identifier, ModelSecurityPrincipalType principalType)
            => set.Assignments.Find(a => Matches(a, identifier, principalType));

        /// <summary>
        /// Only the incoming identifier is trimmed here, so this relies on stored identifiers
        /// having been trimmed when they were added.
        /// </summary>
        private static bool Matches(ModelSecurityAssignment a, string identifier, ModelSecurityPrincipalType principalType)
            => a.PrincipalType == principalType && string.Equals(a.Identifier, identifier?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
