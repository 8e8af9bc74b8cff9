using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using AldaNo.Core;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components;

public partial class GridViewLayout : ComponentBase, IDisposable
{
    private const string TableChartIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 10.02h5V21h-5zM17 21h3c1.1 0 2-.9 2-2v-9h-5v11zm3-18H5c-1.1 0-2 .9-2 2v3h19V5c0-1.1-.9-2-2-2zM3 19c0 1.1.9 2 2 2h3V10H3v9z\"/>";
    private const string InfoIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
    private const string ChevronRightIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>";
    private const string ChevronLeftIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z\"/>";

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private UIStateService UIState { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    [Parameter] public EventCallback OnTogglePropertiesPanel { get; set; }
    [Parameter] public bool PropertiesPanelVisible { get; set; }

    private DataPreviewPanel? _dataPreviewPanel;
    private string? _previewTableName;
    private string? _lastRestoredPath;
    // A preview asked for before the first-render restore runs is kept, not replaced by the selection.
    private bool _previewShown;

    /// <summary>
    /// "Not processed" hint in the header bar: shown when the table being previewed has no
    /// ProcessedTables entry with IsProcessed = true.
    /// </summary>
    private bool IsCurrentTableProcessed()
    {
        var model = SessionService.ActiveModel;
        // No model or table means nothing to warn about, so this reports processed and the header
        // hint stays hidden.
        if (model == null || string.IsNullOrEmpty(_previewTableName)) return true;
        // A table missing from ProcessedTables counts as not processed.
        return model.ProcessedTables.TryGetValue(_previewTableName, out var state) && state.IsProcessed;
    }

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in Dispose so the service does not keep calling into a
        // disposed component.
        SessionService.SessionChanged += OnSessionChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The DataPreviewPanel reference is only assigned after rendering, so before this
        // ShowPreviewAsync would skip the refresh.
        if (firstRender)
        {
            // Restore preview from saved ActiveObjectPath if one was persisted, after a short delay.
            await Task.Delay(100);
            if (!_previewShown) await RestorePreviewAsync();
        }
    }

    private async Task RestorePreviewAsync()
    {
        var path = SessionService.ActiveModel?.ActiveObjectPath;
        if (string.IsNullOrEmpty(path) || !path.StartsWith("Tables/", StringComparison.OrdinalIgnoreCase))
        {
            // No saved selection (e.g. a freshly opened model) — fall back to the first table so the
            // grid area isn't a permanently empty "select a view" placeholder.
            var firstTable = SessionService.ActiveModel?.TomModel?.Model?.Tables.FirstOrDefault();
            if (firstTable != null)
            {
                path = $"Tables/{firstTable.Name}";
                if (SessionService.ActiveModel != null)
                    SessionService.ActiveModel.ActiveObjectPath = path;
            }
            else
            {
                return;
            }
        }

        // Don't refetch if we've already restored/shown this path.
        if (path == _lastRestoredPath) return;
        // Recorded before the fetch, so the path counts as shown even if the refresh fails.
        _lastRestoredPath = path;

        // "Tables/Sales/Columns/Amount" splits to ["Tables", "Sales", ...], so parts[1] is the
        // table name "Sales".
        var parts = path.Split('/');
        if (parts.Length < 2) return;
        var tableName = parts[1];
        await ShowPreviewAsync(tableName, skipMeasures: true);
    }

    private void OnSessionChanged()
    {
        var path = SessionService.ActiveModel?.ActiveObjectPath;

        if (!string.IsNullOrEmpty(path) && path.StartsWith("Tables/", StringComparison.Ordinal))
        {
            var parts = path.Split('/');
            // Only the name changes here; no data is fetched, and the panel just receives the new
            // TableName on the next render.
            if (parts.Length >= 2 && parts[1] != _previewTableName)
            {
                _previewTableName = parts[1];
            }
        }

        // The event may fire outside the renderer's context, so rendering goes through
        // InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Shows the data preview for the given table.
    /// </summary>
    public async Task ShowPreviewAsync(string tableName, bool skipMeasures = false)
    {
        // Set first so the header shows the new table even when the panel reference is still null.
        _previewTableName = tableName;
        _previewShown = true;

        if (_dataPreviewPanel != null)
        {
            await _dataPreviewPanel.RefreshPreviewAsync(tableName, skipMeasures);
        }

        StateHasChanged();
    }

    public void Dispose()
    {
        SessionService.SessionChanged -= OnSessionChanged;
    }
}
