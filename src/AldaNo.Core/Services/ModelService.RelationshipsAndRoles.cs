/*
 * Edits a Tabular model held in a Database: single-column relationships, roles with their members,
 * row filters and visibility, and perspectives. Relationship add and update both resolve their
 * endpoints by table and column name, throwing ArgumentException when any name is missing. Both
 * also reject an active relationship when another active one already joins the same pair of
 * tables. An update that moves the endpoints removes the relationship and calls AddRelationship,
 * so the add path's lookups, checks and naming apply again. The cleanup methods copy their targets
 * into a list before removing them and return a description of each removal, logging to the
 * ILogger and, when present, to the debug log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

public partial class ModelService : IModelService
{
    // Shared helper: applies parsed TMDL properties to a table, returns applied set
    private static HashSet<string> ApplyToTable(Table table, TmdlParseResult parsed)
    {
        // The returned set ignores case, so a caller testing for "IsHidden" still finds the
        // "ishidden" entry.
        var applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (parsed.Properties.TryGetValue("description", out var desc))
        {
            // An empty description is stored as null, which clears the property rather than
            // setting an empty string.
            table.Description = string.IsNullOrEmpty(desc) ? null : desc;
            applied.Add("description");
        }
        if (parsed.Properties.ContainsKey("ishidden"))
        {
            // Only "true" in any casing hides the table. "True" gives true, while "yes", "1" or an
            // empty value give false.
            table.IsHidden = parsed.Properties["ishidden"].Equals("true", StringComparison.OrdinalIgnoreCase);
            applied.Add("ishidden");
        }
        if (parsed.Properties.TryGetValue("lineagetag", out var lt))
        {
            // As with description, an empty lineage tag becomes null.
            table.LineageTag = string.IsNullOrEmpty(lt) ? null : lt;
            applied.Add("lineagetag");
        }
        // Keys absent from the parsed result leave the table unchanged and are not in the set, so
        // the caller can tell which keys were used.
        return applied;
    }

    // --- Relationship Management ---

    public SingleColumnRelationship AddRelationship(Database db, RelationshipDefinition def)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(def);

        // A name with no match makes Find return null, which the ?? turns into an
        // ArgumentException before the model is touched.
        var fromTable = db.Model.Tables.Find(def.FromTableName)
            ?? throw new ArgumentException($"Table not found: {def.FromTableName}");
        var fromColumn = fromTable.Columns.Find(def.FromColumnName)
            ?? throw new ArgumentException($"Column not found: {def.FromColumnName} in table {def.FromTableName}");

        var toTable = db.Model.Tables.Find(def.ToTableName)
            ?? throw new ArgumentException($"Table not found: {def.ToTableName}");
        var toColumn = toTable.Columns.Find(def.ToColumnName)
            ?? throw new ArgumentException($"Column not found: {def.ToColumnName} in table {def.ToTableName}");

        // Enforce the one-active-path rule: if this relationship is meant to be
        // active, make sure another active relationship doesn't already connect
        // the same pair of tables. (Inactive relationships are unaffected.)
        if (def.IsActive)
        {
            // The last argument is null because the new relationship is not in the model yet.
            // UpdateRelationship passes the edited relationship's name in this position.
            var conflict = RelationshipRules.FindOtherActiveRelationship(db.Model, def.FromTableName, def.ToTableName, null);
            if (conflict is not null)
            {
                throw new InvalidOperationException(
                    $"An active relationship between '{def.FromTableName}' and '{def.ToTableName}' already exists " +
                    $"('{conflict.Name}'). Only one relationship between two tables can be active — create this one as inactive.");
            }
        }

        // The name is built from all four endpoint names. For example, Sales.CustomerKey to
        // Customer.CustomerKey gives "Sales_CustomerKey_Customer_CustomerKey".
        var relationshipName = $"{def.FromTableName}_{def.FromColumnName}_{def.ToTableName}_{def.ToColumnName}";

        var relationship = new SingleColumnRelationship
        {
            Name = relationshipName,
            FromColumn = fromColumn,
            ToColumn = toColumn,
            FromCardinality = def.FromCardinality,
            ToCardinality = def.ToCardinality,
            CrossFilteringBehavior = def.CrossFilteringBehavior,
            IsActive = def.IsActive,
            SecurityFilteringBehavior = def.SecurityFilteringBehavior
        };

        // The relationship joins the model only here, after every lookup and the active check have
        // passed, so an earlier throw leaves the model unchanged.
        db.Model.Relationships.Add(relationship);

        _logger.LogInformation("Added relationship: {Name}", relationshipName);
        return relationship;
    }

    public void UpdateRelationship(Database db, string relationshipName, RelationshipDefinition def)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(relationshipName);
        ArgumentNullException.ThrowIfNull(def);

        // Resolve the relationship and its endpoints by name
        var rel = db.Model.Relationships.Find(relationshipName) as SingleColumnRelationship
            ?? throw new ArgumentException($"Relationship not found: {relationshipName}");

        // The lookup above casts with as, so a relationship that is not single-column is reported
        // as "not found", the same as a missing name.
        var fromTable = db.Model.Tables.Find(def.FromTableName)
            ?? throw new ArgumentException($"Table not found: {def.FromTableName}");
        var fromColumn = fromTable.Columns.Find(def.FromColumnName)
            ?? throw new ArgumentException($"Column not found: {def.FromColumnName}");

        var toTable = db.Model.Tables.Find(def.ToTableName)
            ?? throw new ArgumentException($"Table not found: {def.ToTableName}");
        var toColumn = toTable.Columns.Find(def.ToColumnName)
            ?? throw new ArgumentException($"Column not found: {def.ToColumnName}");

        // Enforce the one-active-path rule before touching the model. If the
        // edit would make this relationship active, make sure no other active
        // relationship already connects the same pair of tables.
        // (Inactive relationships are unaffected.)
        if (def.IsActive)
        {
            // The edited relationship's own name is the last argument. AddRelationship passes null
            // here, because its relationship is not yet in the model.
            var conflict = RelationshipRules.FindOtherActiveRelationship(
                db.Model, def.FromTableName, def.ToTableName, relationshipName);
            if (conflict is not null)
            {
                throw new InvalidOperationException(
                    $"An active relationship between '{def.FromTableName}' and '{def.ToTableName}' already exists " +
                    $"('{conflict.Name}'). Only one relationship between two tables can be active — " +
                    $"deactivate it first, or save this one as inactive.");
            }
        }

        // An edit that changes the endpoints isn't applied in place. It falls
        // back to delete + create, which derives the default name from the
        // endpoints; otherwise the remaining properties are updated directly.
        bool endpointsMatch =
            rel.FromColumn?.Name == def.FromColumnName &&
            rel.ToColumn?.Name == def.ToColumnName &&
            rel.FromTable?.Name == def.FromTableName &&
            rel.ToTable?.Name == def.ToTableName;

        // The == comparisons are ordinal, so a name that differs only in case counts as changed.
        // In that branch the old relationship is removed first, so AddRelationship's own active
        // check cannot find it as a conflict. The replacement gets the endpoint-derived name,
        // dropping any earlier name.
        if (!endpointsMatch)
        {
            db.Model.Relationships.Remove(rel);
            AddRelationship(db, def);
        }
        else
        {
            // When the endpoints match, the name and columns stay and only these five properties
            // are overwritten.
            rel.FromCardinality = def.FromCardinality;
            rel.ToCardinality = def.ToCardinality;
            rel.CrossFilteringBehavior = def.CrossFilteringBehavior;
            rel.IsActive = def.IsActive;
            rel.SecurityFilteringBehavior = def.SecurityFilteringBehavior;
        }

        // The log uses the name passed in, even when the relationship was replaced under a new
        // name.
        _logger.LogInformation("Updated relationship: {Name}", relationshipName);
    }

    public void DeleteRelationship(Database db, string relationshipName)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(relationshipName);

        // Unlike UpdateRelationship, this accepts any relationship type found under the name.
        var rel = db.Model.Relationships.Find(relationshipName)
            ?? throw new ArgumentException($"Relationship not found: {relationshipName}");
        db.Model.Relationships.Remove(rel);
        _logger.LogInformation("Deleted relationship: {Name}", relationshipName);
    }

    // Removes every relationship touching a table, meant to run before the
    // table itself is removed.
    public IReadOnlyList<RemovedRelationshipInfo> RemoveRelationshipsForTable(Database db, string tableName)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);

        // ToList takes a snapshot, so the loop can remove items from Relationships without
        // enumerating the collection it is changing. Only single-column relationships are matched,
        // by ordinal comparison of the table name at either end.
        var connected = db.Model.Relationships
            .OfType<SingleColumnRelationship>()
            .Where(r => r.FromTable?.Name == tableName || r.ToTable?.Name == tableName)
            .ToList();

        var removed = new List<RemovedRelationshipInfo>();
        foreach (var rel in connected)
        {
            // The description is built before Remove, while the relationship is still in the
            // model.
            var info = DescribeRelationship(rel, $"connected to deleted table '{tableName}'");
            db.Model.Relationships.Remove(rel);
            removed.Add(info);

            // The debug log is optional. The null-conditional call skips it when none was
            // supplied.
            _debugLog?.LogInfo("ModelService", $"Removed relationship {info.Description} — {info.Reason}", null);
            _logger.LogInformation("Removed relationship {Name}: {Reason}", info.Name, info.Reason);
        }

        return removed;
    }

    // Removes single-column relationships whose endpoint columns no longer
    // resolve to a real column.
    public IReadOnlyList<RemovedRelationshipInfo> CleanBrokenRelationships(Database db)
    {
        ArgumentNullException.ThrowIfNull(db);

        // A relationship counts as broken when either endpoint column is null. Other relationship
        // types are never examined, because OfType filters them out.
        var broken = db.Model.Relationships
            .OfType<SingleColumnRelationship>()
            .Where(r => r.FromColumn is null || r.ToColumn is null)
            .ToList();

        var removed = new List<RemovedRelationshipInfo>();
        foreach (var rel in broken)
        {
            // With both ends null, the text is "From and To columns". With only ToColumn null, it
            // is "To column", giving "its To column no longer exist(s) in the model".
            var danglingEnd = rel.FromColumn is null && rel.ToColumn is null
                ? "From and To columns"
                : rel.FromColumn is null ? "From column" : "To column";
            var info = DescribeRelationship(rel, $"its {danglingEnd} no longer exist(s) in the model");
            db.Model.Relationships.Remove(rel);
            removed.Add(info);

            _debugLog?.LogError("ModelService", $"Deleted broken relationship {info.Description} — {info.Reason}", null);
            _logger.LogError("Deleted broken relationship {Name}: {Reason}", info.Name, info.Reason);
        }

        return removed;
    }

    /// <summary>
    /// Every name read is null-conditional, because broken relationships reach here with null
    /// columns and possibly null tables.
    /// </summary>
    private static RemovedRelationshipInfo DescribeRelationship(SingleColumnRelationship rel, string reason)
        => new(
            rel.Name,
            rel.FromTable?.Name,
            rel.FromColumn?.Name,
            rel.ToTable?.Name,
            rel.ToColumn?.Name,
            rel.CrossFilteringBehavior,
            reason);

    // --- Role Management ---

    public ModelRole AddRole(Database db, string name)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Every new role starts with read permission and no members.
        var role = new ModelRole
        {
            Name = name,
            ModelPermission = ModelPermission.Read
        };
        db.Model.Roles.Add(role);
        _logger.LogInformation("Added role: {Name}", name);
        return role;
    }

    /// <summary>
    /// Makes no change to the role or the database; it only validates its arguments and logs.
    /// </summary>
    public void UpdateRole(Database db, ModelRole role)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(role);
        // Role properties (name, permission) are typically updated directly on the model object
        _logger.LogInformation("Updated role: {Name}", role.Name);
    }

    public void DeleteRole(Database db, string roleName)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(roleName);

        var role = db.Model.Roles.Find(roleName);
        // A missing role throws, unlike RemoveRoleMember, which ignores a missing member.
        if (role == null) throw new ArgumentException($"Role not found: {roleName}");
        db.Model.Roles.Remove(role);
        _logger.LogInformation("Deleted role: {Name}", roleName);
    }

    public void AddRoleMember(ModelRole role, string memberName, string? identityProvider, ModelRoleMemberType memberType)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentException.ThrowIfNullOrWhiteSpace(memberName);

        // External members get "AzureAD" only when identityProvider is null; an empty string is
        // kept as is. Every other member type creates a Windows member.
        ModelRoleMember member = memberType == ModelRoleMemberType.External
            ? new ExternalModelRoleMember { MemberName = memberName, IdentityProvider = identityProvider ?? "AzureAD" }
            : new WindowsModelRoleMember { MemberName = memberName };

        role.Members.Add(member);
        _logger.LogInformation("Added member {MemberName} to role {RoleName}", memberName, role.Name);
    }

    public void RemoveRoleMember(ModelRole role, string memberName)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentException.ThrowIfNullOrWhiteSpace(memberName);

        // Matching is exact and case-sensitive. Only the first match is removed, and no match does
        // nothing, without logging.
        var member = role.Members.FirstOrDefault(m => m.Name == memberName);
        if (member != null)
        {
            role.Members.Remove(member);
            _logger.LogInformation("Removed member {MemberName} from role {RoleName}", memberName, role.Name);
        }
    }

    public void SetTableFilter(ModelRole role, string tableName, string daxFilter)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);

        // A role can hold one permission per table, so an existing one is updated in place. The
        // filter text is not checked, and null is accepted.
        var tp = role.TablePermissions.FirstOrDefault(t => t.Table?.Name == tableName);
        if (tp != null)
        {
            tp.FilterExpression = daxFilter;
        }
        else
        {
            // Look the table up in the role's model
            Table? table = role.Model?.Tables.Find(tableName);
            // When the role has no model, or the model has no table of that name, nothing is
            // added, but the log line below still runs.
            if (table != null)
            {
                var newTp = new TablePermission
                {
                    Table = table,
                    FilterExpression = daxFilter
                };
                role.TablePermissions.Add(newTp);
            }
        }
        _logger.LogInformation("Set filter for table {TableName} in role {RoleName}", tableName, role.Name);
    }

    public void ClearTableFilter(ModelRole role, string tableName)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);

        // Only validates the names and delegates to RoleObjectSecurity; the same holds for the two
        // visibility setters below.
        RoleObjectSecurity.ClearFilter(role, tableName);
        _logger.LogInformation("Cleared filter for table {TableName} in role {RoleName}", tableName, role.Name);
    }

    public void SetTableVisibility(ModelRole role, string tableName, bool hidden)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);

        RoleObjectSecurity.SetTableVisibility(role, tableName, hidden);
        _logger.LogInformation("Set table visibility (hidden={Hidden}) for {TableName} in role {RoleName}", hidden, tableName, role.Name);
    }

    public void SetColumnVisibility(ModelRole role, string tableName, string columnName, bool hidden)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);
        ArgumentException.ThrowIfNullOrWhiteSpace(columnName);

        RoleObjectSecurity.SetColumnVisibility(role, tableName, columnName, hidden);
        _logger.LogInformation("Set column visibility (hidden={Hidden}) for {Table}[{Column}] in role {RoleName}", hidden, tableName, columnName, role.Name);
    }

    // --- Perspective Management ---

    public Perspective AddPerspective(Database db, string name)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // The new perspective starts empty, with no tables, columns or measures.
        var perspective = new Perspective { Name = name };
        db.Model.Perspectives.Add(perspective);
        _logger.LogInformation("Added perspective: {Name}", name);
        return perspective;
    }
}
