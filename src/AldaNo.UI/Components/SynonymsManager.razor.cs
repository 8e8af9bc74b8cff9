/*
 * Lists the synonyms of every table, measure, column and hierarchy in the active model's tabular
 * metadata, filters them by object type and search text, and writes edits back to the model
 * objects. RefreshItems rebuilds a sorted cache from the model when the component is open and
 * after an import, and GetFilteredItems filters that cache each time it is enumerated. Edits and
 * imports mark the active session dirty when a model is active. Export turns the CSV bytes into
 * base64 for a JavaScript downloadFile call, and Close reports the closed state to the parent
 * through IsOpenChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.UI.Services;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.UI.Components;

public partial class SynonymsManager
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private BelveFen.TelemetryForge.Desktop.IFeatureTracker FeatureTracker { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private SynonymService SynonymService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    private string _filterObjectType = "";
    private string _searchText = "";
    /// <summary>
    /// Cleared and then replaced by RefreshItems; filtering reads it but never changes it.
    /// </summary>
    private List<SynonymGridItem> _cachedItems = new();

    // Import dialog state
    private bool _showImportDialog = false;
    private bool _replaceExisting = false;
    private IBrowserFile? _selectedFile;

    public class SynonymGridItem
    {
        public string ObjectType { get; set; } = "";
        public string TableName { get; set; } = "";
        public string ObjectName { get; set; } = "";
        public List<string> Synonyms { get; set; } = new();
        public MetadataObject? TomObject { get; set; }
    }

    /// <summary>
    /// Runs on every parameter update, so the grid is rebuilt from the model each time the parent
    /// re-renders while the component is open. It is not rebuilt while closed.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (IsOpen)
        {
            RefreshItems();
        }
    }

    private void RefreshItems()
    {
        // Clearing first means the grid shows empty, not stale, when there is no active model or
        // it has no Model.
        _cachedItems.Clear();
        var db = SessionService.ActiveModel?.TomModel;
        if (db?.Model == null) return;

        // Keys join type, table and object name, such as "Measure|Sales|Total", so a later object
        // with the same key overwrites the earlier row instead of adding a second one.
        var grouped = new Dictionary<string, SynonymGridItem>();

        foreach (var table in db.Model.Tables)
        {
            // Table row
            var tableKey = $"Table|{table.Name}|{table.Name}";
            grouped[tableKey] = new SynonymGridItem
            {
                ObjectType = "Table",
                TableName = table.Name,
                ObjectName = table.Name,
                Synonyms = SynonymHelper.GetSynonyms(table),
                TomObject = table
            };

            // Measures
            foreach (var measure in table.Measures)
            {
                var key = $"Measure|{table.Name}|{measure.Name}";
                grouped[key] = new SynonymGridItem
                {
                    ObjectType = "Measure",
                    TableName = table.Name,
                    ObjectName = measure.Name,
                    Synonyms = SynonymHelper.GetSynonyms(measure),
                    TomObject = measure
                };
            }

            // Columns
            foreach (var column in table.Columns)
            {
                var key = $"Column|{table.Name}|{column.Name}";
                grouped[key] = new SynonymGridItem
                {
                    ObjectType = "Column",
                    TableName = table.Name,
                    ObjectName = column.Name,
                    Synonyms = SynonymHelper.GetSynonyms(column),
                    TomObject = column
                };
            }

            // Hierarchies
            foreach (var hierarchy in table.Hierarchies)
            {
                var key = $"Hierarchy|{table.Name}|{hierarchy.Name}";
                grouped[key] = new SynonymGridItem
                {
                    ObjectType = "Hierarchy",
                    TableName = table.Name,
                    ObjectName = hierarchy.Name,
                    Synonyms = SynonymHelper.GetSynonyms(hierarchy),
                    TomObject = hierarchy
                };
            }
        }

        // Within a table the type strings sort as Column, Hierarchy, Measure, Table, so a table's
        // own row comes after its members.
        _cachedItems = grouped.Values
            .OrderBy(x => x.TableName)
            .ThenBy(x => x.ObjectType)
            .ThenBy(x => x.ObjectName)
            .ToList();
    }

    /// <summary>
    /// An empty type filter keeps all types, and whitespace-only search text is ignored. The query
    /// is lazy, so it uses the filter values current when it is enumerated.
    /// </summary>
    private IEnumerable<SynonymGridItem> GetFilteredItems()
    {
        var query = _cachedItems.AsEnumerable();

        if (!string.IsNullOrEmpty(_filterObjectType))
        {
            query = query.Where(x => x.ObjectType == _filterObjectType);
        }

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            query = query.Where(x =>
                x.TableName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                x.ObjectName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                x.Synonyms.Any(s => s.Contains(_searchText, StringComparison.OrdinalIgnoreCase)));
        }

        return query;
    }

    private void OnSynonymsChanged(SynonymGridItem item, List<string> newSynonyms)
    {
        if (item.TomObject != null)
        {
            // Only items backed by a model object are written. The grid item then holds the same
            // list instance that was passed in.
            SynonymHelper.SetSynonyms(item.TomObject, newSynonyms);
            item.Synonyms = newSynonyms;
            
            if (SessionService.ActiveModel != null)
            {
                SessionService.MarkDirty(SessionService.ActiveModel.Id, true);
                FeatureTracker.TrackFeature("synonyms-edit");
            }
        }
    }

    private async Task ExportCsv()
    {
        var db = SessionService.ActiveModel?.TomModel;
        if (db == null) return;

        // The file is named from the display name, so "Sales" gives "Sales_synonyms.csv", and
        // "model" is used when there is no name.
        var bytes = SynonymService.ExportToCsv(db);
        var base64 = Convert.ToBase64String(bytes);
        var modelName = SessionService.ActiveModel?.DisplayName ?? "model";

        await JS.InvokeVoidAsync("downloadFile", $"{modelName}_synonyms.csv", "text/csv", base64);
        Notifications.Add("Synonyms exported successfully", MudBlazor.Severity.Success);
    }

    private void OnFileSelected(IBrowserFile file)
    {
        _selectedFile = file;
    }

    private async Task ImportCsv()
    {
        // Returns without any notification when no file is selected or no model is active.
        if (_selectedFile == null) return;

        var db = SessionService.ActiveModel?.TomModel;
        if (db == null) return;

        try
        {
            // A file over the 10 MB limit makes the read throw, which is reported by the catch
            // below.
            await using var stream = _selectedFile.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024); // 10MB max
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            // Rewinding is needed so that ImportFromCsv reads the copied data from the start.
            memoryStream.Position = 0;

            SynonymService.ImportFromCsv(db, memoryStream, _replaceExisting);

            if (SessionService.ActiveModel != null)
            {
                SessionService.MarkDirty(SessionService.ActiveModel.Id, true);
            }

            // The grid is rebuilt so it shows the imported synonyms. The dialog closes and the
            // selection clears only on success, so after a failure the same file is still
            // selected.
            RefreshItems();
            _showImportDialog = false;
            _selectedFile = null;
            
            Notifications.Add("Synonyms imported successfully", MudBlazor.Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("SynonymsManager", $"Import failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Import failed: {ex.Message}", MudBlazor.Severity.Error);
        }
    }

    /// <summary>
    /// Values under 1024 are shown as whole bytes. For example, 1536 gives "1.5 KB" and 5242880
    /// gives "5.0 MB".
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    private async Task Close()
    {
        // Set locally as well, so this component sees itself closed before the parent reacts to
        // the callback.
        IsOpen = false;
        await IsOpenChanged.InvokeAsync(false);
    }
}
