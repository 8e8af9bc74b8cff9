using Microsoft.AspNetCore.Components;
using AldaNo.Core.Connectors;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components;

/// <summary>
/// The rows of one table in the grid view. A table processed on the working server is read from
/// the deployed model; any other table is read from its data source through its connector.
/// </summary>
public partial class DataPreviewPanel : ComponentBase
{
    private const int RowLimit = 50;

    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private PreviewService PreviewService { get; set; } = null!;
    [Inject] private IProcessingService ProcessingService { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;

    /// <summary>The table shown in the header; changing it alone fetches nothing.</summary>
    [Parameter] public string? TableName { get; set; }

    /// <summary>Raised when the user picks another table here.</summary>
    [Parameter] public EventCallback<string> OnTableNameChanged { get; set; }

    private DataPreviewResult? _result;
    private List<ColumnSchema> _columns = [];
    private List<List<object?>> _rows = [];
    private string _source = "";
    private bool _loading;

    private IEnumerable<string> TableNames() =>
        SessionService.ActiveModel?.TomModel?.Model?.Tables.Select(t => t.Name) ?? [];

    private async Task OnTableSelected(string name)
    {
        await OnTableNameChanged.InvokeAsync(name);
        await RefreshPreviewAsync(name);
    }

    /// <summary>
    /// Fetches the first rows of the table. The grid shows no measure values, so
    /// <paramref name="skipMeasures"/> leaves nothing out.
    /// </summary>
    public async Task RefreshPreviewAsync(string tableName, bool skipMeasures = false)
    {
        var model = SessionService.ActiveModel;
        if (model == null || string.IsNullOrEmpty(tableName)) return;

        _loading = true;
        StateHasChanged();
        try
        {
            var processed = model.ProcessedTables.TryGetValue(tableName, out var state) && state.IsProcessed;
            if (processed && model.ProcessWorkspace != null && !string.IsNullOrEmpty(model.DeployedModelName))
            {
                _source = "the working server";
                _result = await ProcessingService.QueryTableAsync(model.DeployedModelName, tableName, RowLimit, 0, "",
                    model.ProcessWorkspace, model.ImpersonatedUpn);
            }
            else
            {
                _source = "the data source";
                _result = await PreviewService.PreviewTableAsync(model, tableName, RowLimit);
            }
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("DataPreview", $"Preview of '{tableName}' failed: {ex.Message}", ex.ToString());
            _result = DataPreviewResult.Error($"Preview failed: {ex.Message}");
        }
        _columns = _result.Columns.ToList();
        _rows = _result.Rows.Select(r => r.ToList()).ToList();
        _loading = false;
        StateHasChanged();
    }
}
