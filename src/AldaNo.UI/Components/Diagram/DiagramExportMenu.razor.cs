/*
 * A toolbar component that renders an Import/Export button and a dropdown menu, and runs the
 * spreadsheet exports and imports for the currently loaded model. The button and the menu share
 * one open flag: clicking the button flips it, and the menu writes back its own open state through
 * OpenChanged. The three diagram image items only invoke the callbacks the host page supplies. The
 * data dictionary and roles-and-security handlers read the active model from the session, call the
 * export or import service, and then report back. Exports go to the browser through a
 * `downloadFile` JS interop call with base64 content, and imports read a file chosen in a native
 * picker. Every handler catches its own exceptions and turns them into an error notification, so a
 * failed export or import never escapes to the renderer.
 */
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Services;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Diagram;

public class DiagramExportMenu : ComponentBase
{
    /// <summary>Diagram export (PNG/SVG/PDF) — handled by the host page, which owns the diagram.</summary>
    [Parameter] public EventCallback OnExportPng { get; set; }
    /// <summary>
    /// Like OnExportPng, this callback is only invoked from its menu item. An unbound EventCallback
    /// completes without doing anything, so that item then has no effect.
    /// </summary>
    [Parameter] public EventCallback OnExportPdf { get; set; }
    [Parameter] public EventCallback OnExportSvg { get; set; }

    /// <summary>
    /// These services are set by Blazor injection before rendering. The null-forgiving initialisers
    /// only silence the nullability warning and give no real default.
    /// </summary>
    [Inject] private INativeDialogService NativeDialogService { get; set; } = null!;
    [Inject] private DebugLogService DebugLog { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private RolesSecurityService RolesSecurityService { get; set; } = null!;
    [Inject] private ExportService ExportService { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;

    /// <summary>
    /// SVG path markup passed to MudBlazor as the Icon string of the button and the menu items.
    /// </summary>
    private const string FileDownloadIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z"/>""";
    private const string ArrowDownIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M7 10l5 5 5-5z"/>""";
    private const string ImageIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M21 19V5c0-1.1-.9-2-2-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zM8.5 13.5l2.5 3.01L14.5 12l4.5 6H5l3.5-4.5z"/>""";
    private const string PdfIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v2H7.5V7H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2.5V7H15c.83 0 1.5.67 1.5 1.5v3zm4-3H19v1h1.5V11H19v2h-1.5V7h3v1.5zM9 9.5h1v-1H9v1zM4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6zm10 5.5h1v-3h-1v3z"/>""";
    private const string CodeIcon = """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M9.4 16.6L4.8 12l4.6-4.6L8 6l-6 6 6 6 1.4-1.4zm5.2 0l4.6-4.6-4.6-4.6L16 6l6 6-6 6-1.4-1.4z"/>""";
    private const string TableIcon = """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M10 10.02h5V21h-5zM17 21h3c1.1 0 2-.9 2-2v-9h-5v11zm3-18H5c-1.1 0-2 .9-2 2v3h19V5c0-1.1-.9-2-2-2zM3 19c0 1.1.9 2 2 2h3V10H3v9z"/>""";
    private const string UploadIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M9 16h6v-6h4l-7-7-7 7h4zm-4 2h14v2H5z"/>""";
    private const string SecurityIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z"/>""";

    /// <summary>
    /// Emitted as raw markup after the wrapper div on every render, so these rules arrive together
    /// with the component rather than from a separate stylesheet.
    /// </summary>
    private const string MenuStyles = """
        <style>
            /* A MudMenu with no activator is absolutely positioned, so it sits at the start of its nearest flex
               container. This wrapper pins it to the button's bottom-right corner, where the popover opens from. */
            .diagram-export {
                display: flex;
                align-items: center;
                justify-content: flex-end;
                flex-shrink: 0;
            }

            .diagram-export > .mud-menu {
                align-self: flex-end;
            }

            /* Give the Import/Export dropdown a solid backdrop so it doesn't bleed into the adjacent
               Properties panel. */
            .toolbar-export-btn {
                background-color: var(--mud-palette-background);
            }
        </style>
        """;

    /// <summary>
    /// This flag is the only source for the menu's Open parameter. It starts false, so the menu is
    /// closed on first render.
    /// </summary>
    private bool _showExportMenu;

    /// <summary>
    /// The render tree is built by hand, so each sequence number is a fixed literal tied to its
    /// call site, which Blazor's diffing relies on. Nested fragments and the region in AddMenuItem
    /// continue or restart numbering inside their own builders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "diagram-export");

        builder.OpenComponent<MudTooltip>(2);
        builder.AddComponentParameter(3, "Text", "Import / Export");
        // The tooltip's child content is a nested fragment, so the button's sequence numbers 5–13
        // live in that fragment's own frame list.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(tooltip =>
        {
            tooltip.OpenComponent<MudButton>(5);
            tooltip.AddComponentParameter(6, "Variant", Variant.Outlined);
            tooltip.AddComponentParameter(7, "StartIcon", FileDownloadIcon);
            tooltip.AddComponentParameter(8, "EndIcon", ArrowDownIcon);
            tooltip.AddComponentParameter(9, "Color", Color.Success);
            tooltip.AddComponentParameter(10, "Size", Size.Small);
            tooltip.AddComponentParameter(11, "Class", "toolbar-export-btn");
            // The callback is created with this component as receiver, so Blazor re-renders the
            // component after the toggle and the new flag reaches the menu's Open parameter.
            tooltip.AddComponentParameter(12, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showExportMenu = !_showExportMenu; }));
            tooltip.AddAttribute(13, "ChildContent", Label("Export"));
            tooltip.CloseComponent();
        }));
        builder.CloseComponent();

        // The menu has no activator of its own. It opens only when the flag turns true, and the
        // wrapper CSS places it under the button.
        builder.OpenComponent<MudMenu>(14);
        builder.AddComponentParameter(15, "AnchorOrigin", Origin.BottomRight);
        builder.AddComponentParameter(16, "TransformOrigin", Origin.TopRight);
        builder.AddComponentParameter(17, "ActivationEvent", MouseEvent.LeftClick);
        builder.AddComponentParameter(18, "PositionAtCursor", false);
        builder.AddComponentParameter(19, "PopoverClass", "compact-menu");
        builder.AddComponentParameter(20, "Open", _showExportMenu);
        // Writing the menu's reported state back into the flag keeps both in step when the menu
        // closes itself. Otherwise the next button click would only flip a stale value.
        builder.AddComponentParameter(21, "OpenChanged",
            EventCallback.Factory.Create<bool>(this, open => { _showExportMenu = open; }));
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(menu =>
        {
            // The three image exports forward to the host's callbacks. The lambdas adapt
            // InvokeAsync to the Func<Task> that AddMenuItem takes.
            AddMenuItem(menu, 23, ImageIcon, () => OnExportPng.InvokeAsync(), Label("PNG — diagram image"));
            AddMenuItem(menu, 24, PdfIcon, () => OnExportPdf.InvokeAsync(), Label("PDF — diagram image"));
            AddMenuItem(menu, 25, CodeIcon, () => OnExportSvg.InvokeAsync(), Label("SVG — vector diagram"));

            menu.OpenComponent<MudDivider>(26);
            menu.CloseComponent();

            // The data dictionary and roles items are handled inside this component by the private
            // methods below.
            AddMenuItem(menu, 27, TableIcon, ExportAsXlsx, Label("XLSX — Data Dictionary"));
            AddMenuItem(menu, 28, TableIcon, ExportAsOds, Label("ODS — Data Dictionary"));
            AddMenuItem(menu, 29, UploadIcon, ImportDataDictionary, Label("Import Data Dictionary..."));

            menu.OpenComponent<MudDivider>(30);
            menu.CloseComponent();

            // The trailing space in each preview label separates the text from the badge that
            // PreviewLabel appends.
            AddMenuItem(menu, 31, SecurityIcon, ExportRolesSecurityXlsx, PreviewLabel("XLSX — Roles & Security "));
            AddMenuItem(menu, 32, SecurityIcon, ExportRolesSecurityOds, PreviewLabel("ODS — Roles & Security "));
            AddMenuItem(menu, 33, UploadIcon, ImportRolesSecurity, PreviewLabel("Import Roles & Security... "));
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.AddMarkupContent(34, MenuStyles);
    }

    /// <summary>
    /// OpenRegion gives each item its own sequence scope, so the inner numbers 0–3 can repeat in
    /// every call. For example, region 23 and region 24 both hold frames 0–3 without clashing,
    /// while the caller's sequence keeps the items apart.
    /// </summary>
    private void AddMenuItem(RenderTreeBuilder builder, int sequence, string icon, Func<Task> onClick, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudMenuItem>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A plain text fragment, used for the button caption and the non-preview menu items.
    /// </summary>
    private static RenderFragment Label(string text) => content => content.AddContent(0, text);

    /// <summary>
    /// Puts the text and a MaturityBadge with Level "Preview" side by side in one inline-flex span.
    /// </summary>
    private static RenderFragment PreviewLabel(string text) => content =>
    {
        content.OpenElement(0, "span");
        content.AddAttribute(1, "class", "d-inline-flex align-center gap-2");
        content.AddContent(2, text);
        content.OpenComponent<MaturityBadge>(3);
        content.AddComponentParameter(4, "Level", "Preview");
        content.CloseComponent();
        content.CloseElement();
    };

    /// <summary>
    /// Tracking runs before the try block, so the click is counted even when no model is loaded. A
    /// missing model ends with a warning before any export work is done, and any exception from
    /// generation or interop becomes an error notification.
    /// </summary>
    private async Task ExportAsXlsx()
    {
        FeatureTracker.TrackFeature("export-data-dictionary-xlsx");

        try
        {
            var db = SessionService.ActiveModel?.TomModel;

            if (db == null)
            {
                Notifications.Add("No model loaded", Severity.Warning);
                return;
            }

            DebugLog.Log("ExportAsXlsx", "Generating data dictionary...");
            var xlsxBytes = await ExportService.ExportDataDictionaryXlsx(db);
            DebugLog.Log("ExportAsXlsx", $"Generated {xlsxBytes.Length} bytes");

            // The bytes cross the JS interop boundary as a base64 string together with the file
            // name and MIME type.
            var base64 = Convert.ToBase64String(xlsxBytes);
            // The display name is preferred and the model's own Name is the fallback. For example,
            // a display name of "Sales" gives "Sales_DataDictionary.xlsx".
            var modelName = SessionService.ActiveModel?.DisplayName ?? db.Name;
            var filename = $"{modelName}_DataDictionary.xlsx";

            DebugLog.Log("ExportAsXlsx", $"Calling downloadFile JS interop for '{filename}'");
            await JSRuntime.InvokeVoidAsync("downloadFile", filename,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", base64);
            DebugLog.Log("ExportAsXlsx", "downloadFile JS interop returned successfully");

            Notifications.Add($"Exported {filename}", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLog.LogError("ExportAsXlsx", $"Export failed: {ex}");
            Notifications.Add($"XLSX export failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Follows the same steps as ExportAsXlsx but with the ODS generator, file extension and MIME
    /// type.
    /// </summary>
    private async Task ExportAsOds()
    {
        FeatureTracker.TrackFeature("export-data-dictionary-ods");

        try
        {
            var db = SessionService.ActiveModel?.TomModel;

            if (db == null)
            {
                Notifications.Add("No model loaded", Severity.Warning);
                return;
            }

            DebugLog.Log("ExportAsOds", "Generating data dictionary...");
            var odsBytes = await ExportService.ExportDataDictionaryOds(db);
            DebugLog.Log("ExportAsOds", $"Generated {odsBytes.Length} bytes");

            var base64 = Convert.ToBase64String(odsBytes);
            var modelName = SessionService.ActiveModel?.DisplayName ?? db.Name;
            var filename = $"{modelName}_DataDictionary.ods";

            DebugLog.Log("ExportAsOds", $"Calling downloadFile JS interop for '{filename}'");
            await JSRuntime.InvokeVoidAsync("downloadFile", filename,
                "application/vnd.oasis.opendocument.spreadsheet", base64);
            DebugLog.Log("ExportAsOds", "downloadFile JS interop returned successfully");

            Notifications.Add($"Exported {filename}", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLog.LogError("ExportAsOds", $"Export failed: {ex}");
            Notifications.Add($"ODS export failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// The model is checked before the picker opens, so with no model the user is never asked for a
    /// file. The chosen file is read fully into memory and handed to the export service with its
    /// extension.
    /// </summary>
    private async Task ImportDataDictionary()
    {
        FeatureTracker.TrackFeature("import-data-dictionary");

        try
        {
            var db = SessionService.ActiveModel?.TomModel;
            if (db == null)
            {
                Notifications.Add("No model loaded", Severity.Warning);
                return;
            }

            var filePath = await NativeDialogService.ShowFilePickerAsync(
                "Import Data Dictionary",
                "*.xlsx;*.ods");

            // A null or empty path ends the import silently, with no notification.
            if (string.IsNullOrEmpty(filePath)) return;

            // The extension is checked again after the picker filter and compared
            // case-insensitively, so ".XLSX" passes. It is then passed on exactly as it appears in
            // the path.
            var ext = Path.GetExtension(filePath);
            if (!ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) &&
                !ext.Equals(".ods", StringComparison.OrdinalIgnoreCase))
            {
                Notifications.Add("Unsupported file format — select an XLSX or ODS file.", Severity.Warning);
                return;
            }

            DebugLog.Log("ImportDataDictionary", $"Importing from {filePath}");

            var bytes = await File.ReadAllBytesAsync(filePath);
            var result = await ExportService.ImportDataDictionaryAsync(db, bytes, ext);

            // The update counts are summed to decide the outcome. The "no changes" case needs both
            // a zero total and no unmatched objects.
            var total = result.TablesUpdated + result.ColumnsUpdated + result.MeasuresUpdated;
            if (total == 0 && result.ObjectsNotFound == 0)
            {
                Notifications.Add("No changes found — the file matches the current model.", Severity.Info);
                return;
            }

            var parts = new List<string>();
            if (result.TablesUpdated > 0) parts.Add($"{result.TablesUpdated} table(s)");
            if (result.ColumnsUpdated > 0) parts.Add($"{result.ColumnsUpdated} column(s)");
            if (result.MeasuresUpdated > 0) parts.Add($"{result.MeasuresUpdated} measure(s)");

            // Only actual updates mark the model dirty. A file whose objects were all not found
            // shows the warning below but leaves the session clean, and a mixed result shows both
            // notifications.
            if (total > 0)
            {
                SessionService.MarkDirty(SessionService.ActiveModel!.Id);
                Notifications.Add($"Updated {string.Join(", ", parts)}.", Severity.Success);
            }

            if (result.ObjectsNotFound > 0)
            {
                // At most five names are listed, and the remainder is counted from
                // ObjectsNotFound. For example, 8 not found gives five names followed by " and 3
                // more".
                var details = string.Join(", ", result.NotFoundDetails.Take(5));
                var suffix = result.ObjectsNotFound > 5 ? $" and {result.ObjectsNotFound - 5} more" : "";
                Notifications.Add($"{result.ObjectsNotFound} object(s) not found: {details}{suffix}", Severity.Warning);
            }

            DebugLog.Log("ImportDataDictionary", $"Import complete: {total} updated, {result.ObjectsNotFound} not found");
        }
        catch (Exception ex)
        {
            // The short message and the full exception text are logged separately, while the user
            // sees only the message.
            DebugLog.LogError("ImportDataDictionary", $"Import failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Import failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Both wrappers fix the extension, including its leading dot, and give AddMenuItem the
    /// Func&lt;Task&gt; shape it takes.
    /// </summary>
    private Task ExportRolesSecurityXlsx() => ExportRolesSecurity(".xlsx");

    private Task ExportRolesSecurityOds() => ExportRolesSecurity(".ods");

    /// <summary>
    /// The dot is trimmed only for the tracking key, so ".ods" is tracked as
    /// "export-roles-security-ods". Any extension other than ".ods" takes the XLSX generator and
    /// MIME type.
    /// </summary>
    private async Task ExportRolesSecurity(string ext)
    {
        FeatureTracker.TrackFeature($"export-roles-security-{ext.Trim('.')}");

        try
        {
            var db = SessionService.ActiveModel?.TomModel;
            if (db == null)
            {
                Notifications.Add("No model loaded", Severity.Warning);
                return;
            }

            // A model with no roles ends with an info notice before any spreadsheet is generated.
            if (db.Model.Roles.Count == 0)
            {
                Notifications.Add("This model has no roles to export.", Severity.Info);
                return;
            }

            byte[] bytes;

            if (ext == ".ods")
            {
                bytes = await RolesSecurityService.ExportOdsAsync(db);
            }
            else
            {
                bytes = await RolesSecurityService.ExportXlsxAsync(db);
            }

            var modelName = SessionService.ActiveModel?.DisplayName ?? db.Name;
            // The extension already carries its dot, so "Sales" with ".ods" gives
            // "Sales_RolesSecurity.ods".
            var filename = $"{modelName}_RolesSecurity{ext}";
            var contentType = ext == ".ods"
                ? "application/vnd.oasis.opendocument.spreadsheet"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

            var base64 = Convert.ToBase64String(bytes);
            await JSRuntime.InvokeVoidAsync("downloadFile", filename, contentType, base64);
            Notifications.Add($"Exported {filename}", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLog.LogError("ExportRolesSecurity", $"Export failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Roles & Security export failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// The import runs in two phases. PreviewImportAsync computes what would change, the user
    /// confirms a summary of it, and only then does ApplyImport change the model.
    /// </summary>
    private async Task ImportRolesSecurity()
    {
        FeatureTracker.TrackFeature("import-roles-security");

        try
        {
            var db = SessionService.ActiveModel?.TomModel;
            if (db == null)
            {
                Notifications.Add("No model loaded", Severity.Warning);
                return;
            }

            var filePath = await NativeDialogService.ShowFilePickerAsync(
                "Import Roles & Security",
                "*.xlsx;*.ods");

            if (string.IsNullOrEmpty(filePath)) return;

            var ext = Path.GetExtension(filePath);
            if (!ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) &&
                !ext.Equals(".ods", StringComparison.OrdinalIgnoreCase))
            {
                Notifications.Add("Unsupported file format — select an XLSX or ODS file.", Severity.Warning);
                return;
            }

            var bytes = await File.ReadAllBytesAsync(filePath);
            var preview = await RolesSecurityService.PreviewImportAsync(db, bytes, ext);

            // With nothing to create or update, the import stops here, even if the preview holds
            // members or warnings.
            if (preview.RolesToCreate == 0 && preview.RolesToUpdate == 0)
            {
                Notifications.Add("No roles found in the file.", Severity.Info);
                return;
            }

            // Confirm with a sentence summary before changing anything.
            var actionParts = new List<string>();
            if (preview.RolesToCreate > 0) actionParts.Add($"create {preview.RolesToCreate} role(s)");
            if (preview.RolesToUpdate > 0) actionParts.Add($"update {preview.RolesToUpdate} role(s)");

            var securityParts = new List<string>();
            if (preview.TableFilters > 0) securityParts.Add($"{preview.TableFilters} row filter(s)");
            if (preview.TableHides > 0) securityParts.Add($"{preview.TableHides} hidden table(s)");
            if (preview.ColumnHides > 0) securityParts.Add($"{preview.ColumnHides} hidden column(s)");

            // For example, 2 to create, 1 to update and 3 filters give "This will create 2 role(s)
            // and update 1 role(s), applying 3 row filter(s)."
            var message = $"This will {string.Join(" and ", actionParts)}";
            if (securityParts.Count > 0)
                message += ", applying " + string.Join(", ", securityParts);
            message += ".";

            if (preview.MembersToApply > 0)
                message += $"\n\n{preview.MembersToApply} role member(s) will be imported (added to their roles; existing members are kept).";

            if (preview.Warnings.Count > 0)
            {
                // At most six warnings are shown as bullets. For example, 9 warnings give six
                // lines followed by "…and 3 more".
                var shown = string.Join("\n• ", preview.Warnings.Take(6));
                var extra = preview.Warnings.Count > 6 ? $"\n• …and {preview.Warnings.Count - 6} more" : "";
                message += $"\n\nWarnings:\n• {shown}{extra}";
            }

            var confirmed = await DialogService.ShowMessageBoxAsync(
                "Import Roles & Security",
                message,
                yesText: "Import",
                cancelText: "Cancel");

            // The message box result is a nullable bool, so Cancel and a dismissed dialog both end
            // here with the model untouched.
            if (confirmed != true) return;

            // The apply step works from the preview object built before the dialog, and the file
            // bytes are not read again.
            var result = RolesSecurityService.ApplyImport(db, preview);

            // Here the model is marked dirty and a session change is also raised, while the data
            // dictionary import only marks it dirty.
            SessionService.MarkDirty(SessionService.ActiveModel!.Id);
            SessionService.NotifySessionChanged();

            var outParts = new List<string>();
            if (result.RolesCreated > 0) outParts.Add($"{result.RolesCreated} created");
            if (result.RolesUpdated > 0) outParts.Add($"{result.RolesUpdated} updated");
            if (result.MembersAdded > 0) outParts.Add($"{result.MembersAdded} member(s) added");

            Notifications.Add($"Roles imported ({string.Join(", ", outParts)}).", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLog.LogError("ImportRolesSecurity", $"Import failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Roles & Security import failed: {ex.Message}", Severity.Error);
        }
    }
}
