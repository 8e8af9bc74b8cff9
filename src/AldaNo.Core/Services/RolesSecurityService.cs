/*
 * Copies a model's roles, members, row filters and hidden tables and columns into a four-sheet
 * workbook, and brings such a workbook back into a model. Export goes through Build, which writes
 * each sheet with AddSheet. Import takes two calls in order: PreviewImportAsync reads the sheets
 * through ReadRows and Get into row records, checks them against the Roles sheet and the model,
 * and changes nothing. ApplyImport then writes that preview into the model. Hidden flags are
 * written as Yes or No by YesNo, and IsYes reads them back, so an exported file imports again
 * unchanged.
 */
using OslSpreadsheet.Models;
using OoxSpreadsheet;

using Microsoft.AnalysisServices.Tabular;

using AldaNo.Core.Helpers;

namespace AldaNo.Core.Services;

/// <summary>
/// Exports a model's roles and their security to a workbook (XLSX or ODS) and imports such a workbook back:
/// sheet "Roles" (Role, Description, Permission), "Members" (Role, Member, Type, Identity Provider),
/// "Table Security" (Role, Table, Row Filter, Hidden) and "Column Security" (Role, Table, Column, Hidden).
/// An import creates or updates the roles it lists and adds their members; existing members are kept.
/// </summary>
public class RolesSecurityService
{
    private const string RolesSheet = "Roles";
    private const string MembersSheet = "Members";
    private const string TableSecuritySheet = "Table Security";
    private const string ColumnSecuritySheet = "Column Security";

    private static readonly CellStyle HeaderStyle = new()
    {
        Bold = true,
        FontColor = "#FFFFFF",
        BackgroundColor = "#2196F3",
        BorderBottom = new CellBorder { Style = BorderStyle.Medium, Color = "#1565C0" }
    };

    /// <summary>A role as the file gives it; a null permission leaves an existing role's permission as it is.</summary>
    public sealed record RoleRow(string Name, string? Description, ModelPermission? Permission);
    public sealed record MemberRow(string Role, string Member, bool External, string? IdentityProvider);
    public sealed record TableRow(string Role, string Table, string RowFilter, bool Hidden);
    public sealed record ColumnRow(string Role, string Table, string Column, bool Hidden);

    public Task<byte[]> ExportXlsxAsync(Database database) => Build(database).GenerateXlsxFileAsync();

    public Task<byte[]> ExportOdsAsync(Database database) => Build(database).GenerateOdsFileAsync();

    /// <summary>
    /// Reads a roles workbook and works out what importing it would change, without changing the model. Rows
    /// naming a role missing from the Roles sheet, or a table or column missing from the model, are left out
    /// with a warning.
    /// </summary>
    /// <param name="fileExtension">".xlsx" or ".ods", in any case.</param>
    public async Task<RolesSecurityImportPreview> PreviewImportAsync(Database database, byte[] fileBytes, string fileExtension)
    {
        var sheet = new Spreadsheet();
        // The extension is lowercased first, so ".XLSX" works too; any other extension throws
        // before the bytes are read.
        var workbook = fileExtension.ToLowerInvariant() switch
        {
            ".xlsx" => await sheet.ImportXlsxFileAsync(fileBytes),
            ".ods" => await sheet.ImportOdsFileAsync(fileBytes),
            _ => throw new ArgumentException($"Unsupported file format: {fileExtension}")
        };
        var model = database.Model;
        var warnings = new List<string>();

        var roles = new List<RoleRow>();
        // Case-insensitive, so "Sales" and "sales" on the Roles sheet count as one role, and the
        // later row is dropped. This set is filled before the other sheets are read, because
        // KnownRole checks their roles against it.
        var roleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in ReadRows(workbook, RolesSheet))
        {
            var name = Get(row, "Role");
            // Blank role names are skipped, and for a repeated name only the first row counts.
            if (name.Length == 0 || !roleNames.Add(name)) continue;
            var permissionText = Get(row, "Permission");
            ModelPermission? permission = null;
            // TryParse also accepts numeric text such as "42", so IsDefined is needed to reject
            // numbers that are not a permission. An empty cell gives a null permission with no
            // warning; unknown text gives null plus a warning.
            if (Enum.TryParse<ModelPermission>(permissionText, true, out var parsed) && Enum.IsDefined(parsed))
                permission = parsed;
            else if (permissionText.Length > 0)
                warnings.Add($"Role {name}: unknown permission '{permissionText}'");
            var description = Get(row, "Description");
            roles.Add(new RoleRow(name, description.Length > 0 ? description : null, permission));
        }

        var members = new List<MemberRow>();
        var seenMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in ReadRows(workbook, MembersSheet))
        {
            // A blank row comes back from ReadRows as an empty map, so Get gives "" for both cells
            // and the Length checks skip the row.
            var (role, member) = (Get(row, "Role"), Get(row, "Member"));
            if (role.Length == 0 || member.Length == 0 || !KnownRole(role, $"Member {member}")) continue;
            // The newline between role and member keeps pairs apart that would join to the same
            // text, such as ("ab","c") and ("a","bc"). Repeats are found ignoring case.
            if (!seenMembers.Add(role + "\n" + member)) continue;
            var provider = Get(row, "Identity Provider");
            // Only the text "External", in any case, makes an external member; any other Type,
            // including blank, gives a Windows member.
            members.Add(new MemberRow(role, member, Get(row, "Type").Equals("External", StringComparison.OrdinalIgnoreCase),
                provider.Length > 0 ? provider : null));
        }

        var tables = new List<TableRow>();
        foreach (var row in ReadRows(workbook, TableSecuritySheet))
        {
            var (role, tableName) = (Get(row, "Role"), Get(row, "Table"));
            if (role.Length == 0 || tableName.Length == 0 || !KnownRole(role, $"Table security {tableName}")) continue;
            // When the table is found, the model's own table name is stored rather than the cell
            // text.
            var table = model.Tables.Find(tableName);
            if (table == null)
            {
                warnings.Add($"Table security: table '{tableName}' not found");
                continue;
            }
            // A row with an empty Row Filter is still kept, so its Hidden flag can be applied.
            tables.Add(new TableRow(role, table.Name, Get(row, "Row Filter"), IsYes(Get(row, "Hidden"))));
        }

        var columns = new List<ColumnRow>();
        foreach (var row in ReadRows(workbook, ColumnSecuritySheet))
        {
            var (role, tableName, columnName) = (Get(row, "Role"), Get(row, "Table"), Get(row, "Column"));
            if (role.Length == 0 || tableName.Length == 0 || columnName.Length == 0
                || !KnownRole(role, $"Column security {tableName}[{columnName}]")) continue;
            var table = model.Tables.Find(tableName);
            var column = table?.Columns.Find(columnName);
            if (table == null || column == null)
            {
                warnings.Add($"Column security: column '{tableName}'[{columnName}] not found");
                continue;
            }
            columns.Add(new ColumnRow(role, table.Name, column.Name, IsYes(Get(row, "Hidden"))));
        }

        // The create, update and member counts are taken against the model as it is now. A member
        // of a role that does not exist yet is counted, because HasMember gives false for a null
        // role.
        return new RolesSecurityImportPreview
        {
            Roles = roles,
            Members = members,
            Tables = tables,
            Columns = columns,
            RolesToCreate = roles.Count(r => model.Roles.Find(r.Name) == null),
            RolesToUpdate = roles.Count(r => model.Roles.Find(r.Name) != null),
            MembersToApply = members.Count(m => !HasMember(model.Roles.Find(m.Role), m.Member)),
            Warnings = warnings
        };

        // A local function, so it can use roleNames and add to warnings; the text in what says
        // which row the warning is about.
        bool KnownRole(string role, string what)
        {
            if (roleNames.Contains(role)) return true;
            warnings.Add($"{what}: role '{role}' is not on the Roles sheet");
            return false;
        }
    }

    /// <summary>Applies a preview to the model: roles first, then their members, row filters and hidden objects.</summary>
    public RolesSecurityImportResult ApplyImport(Database database, RolesSecurityImportPreview preview)
    {
        var model = database.Model;
        int created = 0, updated = 0, membersAdded = 0;
        foreach (var row in preview.Roles)
        {
            var role = model.Roles.Find(row.Name);
            if (role == null)
            {
                // A new role with no permission in the file gets Read.
                role = new ModelRole { Name = row.Name, ModelPermission = row.Permission ?? ModelPermission.Read };
                model.Roles.Add(role);
                created++;
            }
            else
            {
                // For an existing role, only a permission that was given replaces the current one.
                if (row.Permission is { } permission) role.ModelPermission = permission;
                updated++;
            }
            // An empty Description cell becomes null in the preview, so an import can set a
            // description but never clear one.
            if (row.Description != null) role.Description = row.Description;
        }

        foreach (var row in preview.Members)
        {
            // Every member row passed KnownRole, and the role loop above runs first and creates
            // any missing role, so this lookup is expected to find it.
            var role = model.Roles.Find(row.Role)!;
            // Members already in the role (same name, ignoring case) are skipped, so importing the
            // same file twice adds nobody twice; membersAdded counts only real additions.
            if (HasMember(role, row.Member)) continue;
            // As when a member is added by hand: an external member without a provider is an Entra ID one.
            role.Members.Add(row.External
                ? new ExternalModelRoleMember { MemberName = row.Member, IdentityProvider = row.IdentityProvider ?? "AzureAD" }
                : new WindowsModelRoleMember { MemberName = row.Member });
            membersAdded++;
        }

        foreach (var row in preview.Tables)
        {
            var role = model.Roles.Find(row.Role)!;
            // The filter is set on every table row, even when the Row Filter cell was empty.
            RoleObjectSecurity.SetFilter(role, row.Table, row.RowFilter);
            RoleObjectSecurity.SetTableVisibility(role, row.Table, row.Hidden);
        }
        foreach (var row in preview.Columns)
            RoleObjectSecurity.SetColumnVisibility(model.Roles.Find(row.Role)!, row.Table, row.Column, row.Hidden);

        return new RolesSecurityImportResult(created, updated, membersAdded);
    }

    /// <summary>
    /// "== true" turns the null from a null role into false.
    /// </summary>
    private static bool HasMember(ModelRole? role, string member) =>
        role?.Members.Any(m => string.Equals(m.MemberName, member, StringComparison.OrdinalIgnoreCase)) == true;

    private static Spreadsheet Build(Database database)
    {
        var sheet = new Spreadsheet();
        // Sorting by name keeps the row order the same from one export to the next.
        var roles = database.Model.Roles.OrderBy(r => r.Name).ToList();
        // Table permissions with no table are left out. Each permission stays paired with its
        // role, so both security sheets can name the role.
        var permissions = roles.SelectMany(r => r.TablePermissions.Where(tp => tp.Table != null).Select(tp => (Role: r, Permission: tp))).ToList();

        AddSheet(sheet.Workbook, RolesSheet, ["Role", "Description", "Permission"],
            roles.Select(r => new[] { r.Name, r.Description ?? "", r.ModelPermission.ToString() }));
        AddSheet(sheet.Workbook, MembersSheet, ["Role", "Member", "Type", "Identity Provider"],
            roles.SelectMany(r => r.Members.Select(m => new[]
            {
                r.Name, m.MemberName, m is ExternalModelRoleMember ? "External" : "Windows",
                (m as ExternalModelRoleMember)?.IdentityProvider ?? ""
            })));
        AddSheet(sheet.Workbook, TableSecuritySheet, ["Role", "Table", "Row Filter", "Hidden"],
            permissions.Select(p => new[]
            {
                p.Role.Name, p.Permission.Table!.Name, p.Permission.FilterExpression ?? "",
                YesNo(p.Permission.MetadataPermission == MetadataPermission.None)
            }));
        AddSheet(sheet.Workbook, ColumnSecuritySheet, ["Role", "Table", "Column", "Hidden"],
            permissions.SelectMany(p => p.Permission.ColumnPermissions.Where(cp => cp.Column != null).Select(cp => new[]
            {
                p.Role.Name, p.Permission.Table!.Name, cp.Column!.Name, YesNo(cp.MetadataPermission == MetadataPermission.None)
            })));
        return sheet;
    }

    /// <summary>Writes a sheet: a frozen, filtered header row, then one row per value array.</summary>
    private static void AddSheet(oWorkbook workbook, string name, string[] headers, IEnumerable<string[]> rows)
    {
        // Cell rows and columns start at 1: the headers fill row 1, and data starts at row 2.
        var ws = workbook.AddSheet(name);
        for (var col = 0; col < headers.Length; col++)
            ws.AddCell(1, col + 1, headers[col]).Style = HeaderStyle;
        var row = 2;
        foreach (var values in rows)
        {
            for (var col = 0; col < values.Length; col++) ws.AddCell(row, col + 1, values[col]);
            row++;
        }
        // The first row is frozen and a filter is added after all cells are written.
        ws.FreezeRows = 1;
        ws.AutoFitColumns(minWidth: 10, maxWidth: 60);
        ws.SetAutoFilter();
    }

    /// <summary>
    /// The data rows of a sheet as header → trimmed value maps (row 1 holds the headers; they are matched
    /// ignoring case). A missing sheet has no rows.
    /// </summary>
    private static IEnumerable<Dictionary<string, string>> ReadRows(oWorkbook workbook, string sheetName)
    {
        var ws = workbook.Sheets.FirstOrDefault(s => s.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
        // A missing sheet gives no rows, so a workbook without, for example, Column Security
        // simply imports no column rows.
        if (ws == null) yield break;
        // Headers are keyed by column number. Columns whose header cell is blank are left out, so
        // their cells are ignored below.
        var headers = ws.GetRow(1).Where(c => !string.IsNullOrWhiteSpace(c.Value)).ToDictionary(c => c.Column, c => c.Value.Trim());
        for (var r = 2; r <= ws.RowCount; r++)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cell in ws.GetRow(r))
                if (headers.TryGetValue(cell.Column, out var header)) values[header] = cell.Value.Trim();
            yield return values;
        }
    }

    /// <summary>
    /// A missing header gives "", so callers only need to check Length, never null.
    /// </summary>
    private static string Get(Dictionary<string, string> row, string header) => row.TryGetValue(header, out var v) ? v : "";

    /// <summary>
    /// Only "Yes" and "True", in any case, count as hidden; "1", "Y" or a blank cell count as not
    /// hidden.
    /// </summary>
    private static bool IsYes(string value) =>
        value.Equals("Yes", StringComparison.OrdinalIgnoreCase) || value.Equals("True", StringComparison.OrdinalIgnoreCase);

    private static string YesNo(bool value) => value ? "Yes" : "No";
}

/// <summary>
/// What importing a roles workbook will do, with the rows <see cref="RolesSecurityService.ApplyImport"/> applies.
/// </summary>
public sealed class RolesSecurityImportPreview
{
    /// <summary>
    /// The init defaults keep each list empty rather than null when a preview is built without
    /// them.
    /// </summary>
    public IReadOnlyList<RolesSecurityService.RoleRow> Roles { get; init; } = [];
    public IReadOnlyList<RolesSecurityService.MemberRow> Members { get; init; } = [];
    public IReadOnlyList<RolesSecurityService.TableRow> Tables { get; init; } = [];
    public IReadOnlyList<RolesSecurityService.ColumnRow> Columns { get; init; } = [];
    public int RolesToCreate { get; init; }
    public int RolesToUpdate { get; init; }
    /// <summary>Members not yet in their role.</summary>
    public int MembersToApply { get; init; }
    /// <summary>
    /// These three counts are worked out from the rows each time they are read, so they always
    /// match Tables and Columns.
    /// </summary>
    public int TableFilters => Tables.Count(t => !string.IsNullOrWhiteSpace(t.RowFilter));
    public int TableHides => Tables.Count(t => t.Hidden);
    public int ColumnHides => Columns.Count(c => c.Hidden);
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>What an applied roles import changed.</summary>
public sealed record RolesSecurityImportResult(int RolesCreated, int RolesUpdated, int MembersAdded);
